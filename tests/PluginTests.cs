/*
 * xUnit tests for the Primavera do Leste plugin. Some tests send requests over HTTP to a local
 * ServidorRlz, and others call the conversion helpers directly. xUnit builds a new class instance
 * for each test, so every test gets its own server on a fresh loopback port, and Dispose stops it
 * afterwards. Because the server starts empty each time, tests can expect the first lote sent to
 * get protocol 1, and can expect queries made before any send to find nothing.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using nfsecomum;
using nfsetipos;
using plugins;
using rlz_webservice;
using Xunit;
using rlz = nfse_rlz_primavera_do_Leste;

namespace tests
{
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// The same object is held twice: as the concrete type, to reach the conversion helpers,
        /// and as IPluginSolucao, so calls go through the interface the plugin exposes.
        /// </summary>
        readonly plugin_rlz_primavera_do_Leste conversor = new plugin_rlz_primavera_do_Leste();
        readonly IPluginSolucao plugin;
        /// <summary>
        /// Field initializers run before the constructor body, so porta already holds a port when
        /// url and servidor are built from it.
        /// </summary>
        readonly int porta = PortaLivre();
        readonly string url;
        readonly ServidorRlz servidor;

        public PluginTests()
        {
            plugin = conversor;
            url = "http://127.0.0.1:" + porta + "/webservice/nfse";
            servidor = new ServidorRlz(porta);
            servidor.Iniciar();
        }

        public void Dispose() => servidor.Parar();

        /// <summary>
        /// Binding to port 0 makes the operating system pick an unused port. The listener is
        /// stopped right away, so only the number is kept and the port is left free for ServidorRlz
        /// to bind.
        /// </summary>
        static int PortaLivre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        /// <summary>
        /// Each call returns a new object with the same CNPJ and inscription. The lote and both
        /// queries therefore name the same prestador, and the server's messages check lookups
        /// against the prestador it was given.
        /// </summary>
        static tcIdentificacaoPrestador Prestador() => new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = "11222333000181" }, InscricaoMunicipal = "12345" };

        static tcIdentificacaoRps IdentificacaoRps(int numero) => new tcIdentificacaoRps { Numero = numero.ToString(), Serie = "A", Tipo = 1 };

        /// <summary>
        /// Builds lote 7 with two RPS numbered 1 and 2, series A, type 1, each worth 100 and tied
        /// to municipality 5107040. exigibilidadeIss defaults to 1 and is applied to both RPS, so a
        /// test can change it for the whole lote.
        /// </summary>
        static LinxEnviarLoteRpsEnvio Lote(sbyte exigibilidadeIss = 1) => new LinxEnviarLoteRpsEnvio
        {
            EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio
            {
                LoteRps = new tcLoteRps
                {
                    NumeroLote = "7", CpfCnpj = Prestador().CpfCnpj, QuantidadeRps = 2,
                    ListaRps = Enumerable.Range(1, 2).Select(n => new tcDeclaracaoPrestacaoServico
                    {
                        InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico
                        {
                            Rps = new tcInfRps { Id = n.ToString(), IdentificacaoRps = IdentificacaoRps(n), DataEmissao = new DateTime(2024, 12, 6), Status = 1 },
                            Competencia = new DateTime(2024, 12, 6),
                            Servico = new tcDadosServico { Valores = new tcValoresDeclaracaoServico { ValorServicos = 100 }, IssRetido = 2, ItemListaServico = "0107", Discriminacao = "Suporte", CodigoMunicipio = 5107040, ExigibilidadeISS = exigibilidadeIss },
                            Prestador = Prestador(), OptanteSimplesNacional = 2, IncentivoFiscal = 2,
                        }
                    }).ToArray()
                }
            }
        };

        static LinxConsultarLoteRpsEnvio ConsultaLote(string protocolo) => new LinxConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo } };

        static LinxConsultarNfseRpsEnvio ConsultaRps(int numero) => new LinxConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio { IdentificacaoRps = IdentificacaoRps(numero), Prestador = Prestador() } };

        /// <summary>
        /// Sends the fixed lote synchronously and returns whatever the plugin writes into the ref
        /// string. tentativas sets how many attempts the plugin makes; a failure on the last
        /// attempt reaches the caller as an exception.
        /// </summary>
        string Enviar(string endereco, int tentativas = 1)
        {
            string resposta = "";
            plugin.LinxEnviarLoteRpsSincrono(Lote(), endereco, null, tentativas, 1000, ref resposta);
            return resposta;
        }

        [Fact]
        public void Versao_e_URLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The plugin reports version "2". Only the start of each URL is checked, so the paths
            // after the host can change without breaking this test.
            Assert.Equal("2", versao);
            Assert.StartsWith("https://cidadaoonline.primaveradoleste.mt.gov.br/", producao);
            Assert.StartsWith("https://primaveradoleste.prefeitura.rlz.com.br/", homologacao);
        }

        [Fact]
        public void Envia_o_lote_e_recebe_o_protocolo()
        {
            string resposta = Enviar(url);
            Assert.Contains("<NumeroLote>7</NumeroLote>", resposta);
            Assert.Contains("<Protocolo>1</Protocolo>", resposta);
        }

        [Fact]
        public void Consulta_o_lote_pelo_protocolo()
        {
            // The lote sent here gets protocol 1 on the fresh server. The query then expects
            // Situacao 4 and one InfNfse per RPS, numbered 1 and 2 in the same order as the lote.
            Enviar(url);
            string resposta = "";
            plugin.LinxConsultarLoteRps(ConsultaLote("1"), url, null, ref resposta);
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Equal(new[] { "1", "2" }, Regex.Matches(resposta, "<InfNfse><Numero>(\\d+)</Numero>").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void Consulta_a_nfse_de_um_rps()
        {
            Enviar(url);
            string resposta = "";
            // Asks for the NFS-e of RPS 2 only. The answer must carry note number 2, version 2.03
            // and the RPS identification echoed back.
            plugin.LinxConsultarNfseRps(ConsultaRps(2), url, null, ref resposta);
            Assert.Contains("<CompNfse><Nfse versao=\"2.03\"><InfNfse><Numero>2</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>2</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
        }

        [Fact]
        public void ConsultarNfse_nao_esta_implementada()
        {
            string resposta = "";
            plugin.LinxConsultarNfse(new LinxConsultarNfseEnvio(), url, null, ref resposta);
            Assert.Contains("<ConsultarNfseResposta", resposta);
            Assert.Contains("não implementada", resposta);
        }

        [Fact]
        public void Converte_consulta_por_faixa_e_cancelamento_com_o_numero_da_prefeitura()
        {
            // Leading zeros are stripped when converting the range, so "000123" becomes "123" and
            // "000456" becomes "456".
            rlz.ConsultarNfseFaixaEnvio faixa = conversor.ConverteConsultarNfseEnvio(new LinxConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new nfsetipos.ConsultarNfseFaixaEnvio { Prestador = Prestador(), Faixa = new nfsetipos.ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = "000123", NumeroNfseFinal = "000456" }, Pagina = "1" } });
            Assert.Equal("123", faixa.Faixa.NumeroNfseInicial);
            Assert.Equal("456", faixa.Faixa.NumeroNfseFinal);
            // Cancellation strips leading zeros the same way ("00045" becomes "45"). It also sets
            // CodigoCancelamentoSpecified, which XmlSerializer needs before it writes
            // CodigoCancelamento.
            rlz.CancelarNfseEnvio cancelar = conversor.ConverteCancelarNfseEnvio(new LinxCancelarNfseEnvio { CancelarNfseEnvio = new nfsetipos.CancelarNfseEnvio { Pedido = new nfsetipos.tcPedidoCancelamento { InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento { IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse { Numero = "00045", CpfCnpj = Prestador().CpfCnpj }, CodigoCancelamento = 1 } } } });
            Assert.Equal("45", cancelar.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            Assert.True(cancelar.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified);
        }

        [Fact]
        public void O_mesmo_lote_enviado_duas_vezes_traz_a_mensagem_da_prefeitura()
        {
            // Sending the same lote a second time brings back the server's E10 for RPS 1 instead
            // of a protocol.
            Enviar(url);
            string resposta = Enviar(url);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS já informado: Numero 1, Serie A, Tipo 1.</Mensagem><Correcao>", resposta);
            Assert.DoesNotContain("<Protocolo>", resposta);
        }

        [Fact]
        public void Protocolo_e_rps_desconhecidos_trazem_as_mensagens_da_prefeitura()
        {
            string resposta = "";
            // The same resposta string is reused for both calls. Protocol 99 was never issued, so
            // the server answers Situacao 3 with E92. Since nothing was sent, RPS 1 is unknown too
            // and the answer carries E93 with no CompNfse.
            plugin.LinxConsultarLoteRps(ConsultaLote("99"), url, null, ref resposta);
            Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E92</Codigo><Mensagem>Lote não encontrado para o Protocolo 99 e o Prestador informado.</Mensagem></MensagemRetorno>", resposta);
            plugin.LinxConsultarNfseRps(ConsultaRps(1), url, null, ref resposta);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E93</Codigo><Mensagem>RPS não encontrado: Numero 1, Serie A, Tipo 1.</Mensagem></MensagemRetorno>", resposta);
            Assert.DoesNotContain("CompNfse", resposta);
        }

        [Fact]
        public void Pedido_recusado_pelo_esquema_nao_e_enviado()
        {
            string resposta = "";
            // An empty protocol fails schema validation, and the exception message names the
            // Protocolo element. resposta staying empty shows that the request never reached the
            // server.
            Exception e = Assert.ThrowsAny<Exception>(() => plugin.LinxConsultarLoteRps(ConsultaLote(""), url, null, ref resposta));
            Assert.Contains("Protocolo", e.Message);
            Assert.Equal("", resposta);
        }

        [Fact]
        public void Envio_tenta_de_novo_quando_a_chamada_falha_e_deixa_passar_a_ultima_falha()
        {
            // A second free port with nothing listening on it. A single attempt therefore fails
            // with WebException.
            int outraPorta = PortaLivre();
            string outraUrl = "http://127.0.0.1:" + outraPorta + "/webservice/nfse";
            Assert.ThrowsAny<WebException>(() => Enviar(outraUrl));
            ServidorRlz atrasado = new ServidorRlz(outraPorta);
            // The task is not awaited. The server comes up after about 300 ms while the
            // three-attempt send below is retrying, so a later attempt can succeed.
            Task.Delay(300).ContinueWith(t => atrasado.Iniciar());
            try
            {
                Assert.Contains("<Protocolo>1</Protocolo>", Enviar(outraUrl, 3));
            }
            finally
            {
                // Stops the late server even when the assertion fails, so it does not outlive the
                // test.
                atrasado.Parar();
            }
        }

        [Fact]
        public void Conversao_do_lote_segue_a_exigibilidade_e_o_pais()
        {
            // The first RPS keeps exigibility 4 and the second is set to 6. The complement entries
            // line up with ListaRps by position: the first gives country 0249 and the second gives
            // none.
            LinxEnviarLoteRpsEnvio lote = Lote(exigibilidadeIss: 4);
            lote.ComplementoServicos = new[] { new tcComplementoServico { Servico = new tcDadosServico { CodigoPais = "0249" } }, new tcComplementoServico { Servico = new tcDadosServico() } };
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador { Endereco = new tcEndereco { Uf = "sp", CodigoPais = 0 } };
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 6;
            rlz.tcLoteRps convertido = conversor.ConverteEnviarLoteRpsSincronoEnvio(lote).LoteRps;
            rlz.tcInfDeclaracaoPrestacaoServico primeiro = convertido.ListaRps[0].InfDeclaracaoPrestacaoServico, segundo = convertido.ListaRps[1].InfDeclaracaoPrestacaoServico;
            // With exigibility 4, MunicipioIncidencia is left unset. With 6, it is set and filled
            // from CodigoMunicipio 5107040. A missing service country becomes "1058".
            Assert.Equal("0249", primeiro.Servico.CodigoPais);
            Assert.False(primeiro.Servico.MunicipioIncidenciaSpecified);
            Assert.Equal("1058", segundo.Servico.CodigoPais);
            Assert.True(segundo.Servico.MunicipioIncidenciaSpecified);
            Assert.Equal(5107040, segundo.Servico.MunicipioIncidencia);
            // The tomador's country code 0 also becomes "1058", and the lowercase "sp" maps to
            // tsUf.SP.
            Assert.Equal("1058", primeiro.Tomador.Endereco.CodigoPais);
            Assert.Equal(rlz.tsUf.SP, primeiro.Tomador.Endereco.Uf);
        }

        [Fact]
        public void Item_da_lista_de_servicos_com_ou_sem_ponto()
        {
            // The item is found whether or not it is written with a dot. An item with no matching
            // enum member throws ArgumentException.
            Assert.Equal(rlz.tsItemListaServico.Item0107, conversor.RetornaItemListaServico("0107"));
            Assert.Equal(rlz.tsItemListaServico.Item0107, conversor.RetornaItemListaServico("01.07"));
            Assert.Throws<ArgumentException>(() => conversor.RetornaItemListaServico("99.99"));
        }

        [Fact]
        public void UF_em_qualquer_caixa_e_desconhecida_vira_DF()
        {
            // The UF lookup ignores letter case, and an unknown code falls back to DF instead of
            // throwing.
            Assert.Equal(rlz.tsUf.MT, conversor.SelecionaUF("mT"));
            Assert.Equal(rlz.tsUf.DF, conversor.SelecionaUF("XX"));
        }

        [Fact]
        public void Remove_os_atributos_xsd_e_xsi()
        {
            // Only the xsi and xsd namespace declarations are removed. The default namespace and
            // the versao attribute stay on the root element.
            string xml = conversor.RemoverAtributosXSDeXSI("<A xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.03\"><B /></A>");
            Assert.DoesNotContain("XMLSchema", xml);
            Assert.Contains("<A xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.03\">", xml);
        }
    }
}
