/*
 * Converts the caller's NFS-e requests into one municipal web service's own schema types, sends
 * them, and rebuilds each reply as an XML string in the ABRASF namespace. Each public operation
 * follows the same path: a Converte* method builds the schema object, XmlSerializer turns it into
 * XML, the XML is checked against a local XSD, and a generated SOAP proxy sends it with the fixed
 * CABECALHO header. The reply is then parsed with XmlDocument and rewritten into response XML that
 * is returned through the ref parameter. All operations set process-wide ServicePointManager
 * settings before each call. The lookup helpers for state, service item and XML cleanup run inside
 * the batch conversion and sending steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nfsecomum;
using System.Web.Services.Protocols;

namespace plugins
{
    /// <summary>
    /// Plugin instance with no per-call state of its own; every operation builds its own
    /// serializer, proxy and documents, and the only shared state it changes is the static
    /// ServicePointManager configuration.
    /// </summary>
    public class plugin_rlz_primavera_do_Leste : IPluginSolucao
    {
        /// <summary>
        /// Value returned to the host by Versao; it is separate from the VERSAO label written to
        /// the log.
        /// </summary>
        private const string VERSAONOVA = "2";
        /// <summary>
        /// Label appended to the first log line of each public operation, so log entries can be
        /// matched to this build of the plugin.
        /// </summary>
        private const string VERSAO = "v2 06/12/2024";
        /// <summary>
        /// SOAP header sent as the first argument of every web-service call; its 2.03 data version
        /// matches the versao that ConverteEnviarLoteRpsSincronoEnvio forces onto each batch.
        /// </summary>
        private const string CABECALHO = "<cabecalho versao=\"2.03\"><versaoDados>2.03</versaoDados></cabecalho>";
        private string protocolo;
        /// <summary>
        /// Reports the plugin interface version through the ref parameter; the value is constant.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }
        /// <summary>
        /// Fills both ref parameters with fixed WSDL endpoints; the host decides which one arrives
        /// later as the url argument of the operations.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://cidadaoonline.primaveradoleste.mt.gov.br/webservice/nfse?wsdl";
            homologacao = "https://primaveradoleste.prefeitura.rlz.com.br/api/webservice/nfse?wsdl";
        }

        /// <summary>
        /// TLS server-certificate callback installed by the batch-sending method. It logs the
        /// certificate name and accepts the connection only when the platform reported no
        /// SslPolicyErrors at all.
        /// </summary>
        private static bool ValidaCertificado(object sender,
        System.Security.Cryptography.X509Certificates.X509Certificate certificate,
        System.Security.Cryptography.X509Certificates.X509Chain chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            // Any policy error, such as a name mismatch or an untrusted chain, makes the handshake
            // fail and the SOAP call throws.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends an RPS batch synchronously: convert, serialize, strip namespace declarations,
        /// validate, call the service with retries, then turn the raw reply into an
        /// EnviarLoteRpsResposta string. Errors from conversion, validation or the last retry
        /// propagate to the caller, and only reply-parsing errors become an E99 message in
        /// resposta.
        /// </summary>
        public void LinxEnviarLoteRpsSincrono(nfsetipos.LinxEnviarLoteRpsEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref String resposta)
        {
            Log.WriteLine("plugin_rlz_primavera_do_Leste LinxEnviarLoteRpsSincrono " + VERSAO);
            // Conversion runs before any try block, so an unknown service item code or a missing
            // source field throws straight out of this method.
            nfse_rlz_primavera_do_Leste.EnviarLoteRpsSincronoEnvio enviar = ConverteEnviarLoteRpsSincronoEnvio(envio);
            // The 512000 figure is only the stream's starting capacity; MemoryStream grows when
            // the serialized batch is larger.
            System.IO.Stream ms = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_rlz_primavera_do_Leste.EnviarLoteRpsSincronoEnvio));
            serializador.Serialize(ms, enviar);

            // The stream must be rewound after Serialize, or Read would start at the end and copy
            // nothing.
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            // Only this operation strips the xsd/xsi declarations from the root; the two consult
            // operations send the serializer's output unchanged.
            string enviado = RemoverAtributosXSDeXSI(Encoding.UTF8.GetString(bytes));

            Log.WriteLine("ENVIO convertido\r\n" + enviado);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(enviado);
            // Validation against the local XSD happens before any network traffic, so a batch that
            // fails the schema check is never sent.
            ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_rlz_primavera_do_Leste.xsd", doc);

            proxy.NfseWSService ws = new proxy.NfseWSService();
            ws.Url = url;
            // These ServicePointManager settings are static and apply to every HTTP connection in
            // the process, not just this proxy, and each later call overwrites them.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            // Only this operation installs the callback; the consult operations run with whatever
            // callback is already set on ServicePointManager in the process.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            // The client certificate is attached only for URLs starting with https; a plain http
            // URL sends the request without one.
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
            }
            string resp;
            // The loop counts attempts from 1 and leaves only through break on success or through
            // rethrow. With tentativas = 3 and intervalo = 2000, a persistent failure gives three
            // calls, two 2000 ms pauses and a rethrow of the third exception; tentativas of 0 or 1
            // gives a single attempt.
            for (int tentativa = 1; ; tentativa++)
            {
                try
                {
                    resp = ws.RecepcionarLoteRpsSincrono(CABECALHO, enviado);
                    break;
                }
                catch (Exception e)
                {
                    Log.WriteLine("Tentativa " + tentativa + " falhou: " + e.Message);
                    // The bare throw rethrows the last attempt's exception with its original
                    // stack, so the caller sees the real transport or SOAP fault.
                    if (tentativa >= tentativas)
                        throw;
                    // Thread.Sleep takes milliseconds and blocks the calling thread between
                    // attempts.
                    System.Threading.Thread.Sleep(intervalo);
                }
            }
            Log.WriteLine("RESPOSTA\r\n" + resp);
            try
            {
                // The batch number comes from the converted object rather than from the reply, so
                // the rebuilt response always echoes the number that was sent.
                resposta = ConverteEnviarLoteRpsResposta(resp, enviar.LoteRps.NumeroLote);
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro: " + e.Message);
                // A parse failure is turned into an E99 message holding the full exception text.
                // That text is concatenated into the XML as is, without escaping.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                         + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>"
                         + "<Mensagem>" + e.ToString() + "</Mensagem>"
                         + "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno>"
                         + "</EnviarLoteRpsResposta>";
            }
        }


        /// <summary>
        /// Queries a batch by protocol and maps the reply to a ConsultarLoteRpsResposta with a
        /// Situacao code: 4 when notes are found, 3 when only messages come back, 1 when the reply
        /// cannot be processed. Exceptions from conversion, validation or the SOAP call itself are
        /// not caught here.
        /// </summary>
        public void LinxConsultarLoteRps(nfsetipos.LinxConsultarLoteRpsEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref String resposta)
        {
            Log.WriteLine("plugin_rlz_primavera_do_Leste LinxConsultarLoteRps "+VERSAO);
            nfse_rlz_primavera_do_Leste.ConsultarLoteRpsEnvio enviar = ConverteConsultarLoteRpsEnvio(envio);
            System.IO.Stream ms = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_rlz_primavera_do_Leste.ConsultarLoteRpsEnvio));
            serializador.Serialize(ms, enviar);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            string enviado = Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + enviado);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(enviado);
            ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_rlz_primavera_do_Leste.xsd", doc);

            proxy.NfseWSService ws = new proxy.NfseWSService();
            ws.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
            }
            // This call has no retry loop and sits outside the try block, so a transport or SOAP
            // fault propagates to the caller instead of producing a Situacao 1 response.
            string resp = ws.ConsultarLoteRps(CABECALHO, enviado);
            Log.WriteLine("RESPOSTA\r\n" + resp);
            try
            {
                System.Xml.XmlDocument doc1 = new System.Xml.XmlDocument();
                doc1.LoadXml(resp);
                // The "*" namespace argument matches elements by local name in any namespace, so
                // prefixed and unprefixed reply elements are found alike.
                System.Xml.XmlNodeList lmi = doc1.GetElementsByTagName("MensagemRetorno", "*");
                System.Xml.XmlNodeList lNumero = doc1.GetElementsByTagName("Numero", "*");
                System.Xml.XmlNodeList lCodigoVerificacao = doc1.GetElementsByTagName("CodigoVerificacao", "*");
                System.Xml.XmlNodeList lDataEmissao = doc1.GetElementsByTagName("DataEmissao", "*");
                System.Xml.XmlNodeList lSerie = doc1.GetElementsByTagName("Serie", "*");
                System.Xml.XmlNodeList lTipo = doc1.GetElementsByTagName("Tipo", "*");
                System.Xml.XmlNodeList lDataEmissaoRps = doc1.GetElementsByTagName("DataEmissaoRps", "*");
                System.Xml.XmlNodeList lStatus = doc1.GetElementsByTagName("Status", "*");
                System.Xml.XmlNodeList lCompetencia = doc1.GetElementsByTagName("Competencia", "*");
                System.Xml.XmlNodeList lOptanteSimplesNacional = doc1.GetElementsByTagName("OptanteSimplesNacional", "*");
                System.Xml.XmlNodeList lIncentivoFiscal = doc1.GetElementsByTagName("IncentivoFiscal", "*");
                System.Xml.XmlNodeList lCodigo = doc1.GetElementsByTagName("Codigo", "*");
                System.Xml.XmlNodeList lMensagem = doc1.GetElementsByTagName("Mensagem", "*");
                // Any Numero element anywhere in the reply counts as success. Error replies must
                // therefore not contain a Numero element, or they would be treated as issued
                // notes.
                if (lNumero != null && lNumero.Count > 0)
                {
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao>"
                          + "<ListaNfse>" + Funcoes.FunGenericas.MontaCompNfse(doc1.InnerXml,envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse></ConsultarLoteRpsResposta>";
                    // An empty Serie element in the rebuilt list is replaced with the placeholder
                    // value xx.
                    resposta = resposta.Replace("<Serie></Serie>", "<Serie>xx</Serie>");
                }
                else
                {
                    // resp is reused here as the buffer for the rebuilt messages; the raw reply
                    // has already been logged and parsed into doc1.
                    resp = "";
                    foreach (System.Xml.XmlNode n in lmi)
                    {
                        // Children are read by position, not by name: the first becomes Codigo and
                        // the second Mensagem. A MensagemRetorno with fewer than two child nodes,
                        // including whitespace or comment nodes, throws and ends in the Situacao 1
                        // branch.
                        resp += "<MensagemRetorno>" + "<Codigo>" + n.ChildNodes.Item(0).InnerText + "</Codigo>" + "<Mensagem>" + n.ChildNodes.Item(1).InnerText + "</Mensagem>";
                        // The optional third child becomes Correcao only when it exists and has
                        // text, so an empty correction element is dropped.
                        if (n.ChildNodes.Item(2) != null && n.ChildNodes.Item(2).InnerText != "")
                            resp += "<Correcao>" + n.ChildNodes.Item(2).InnerText + "</Correcao>";
                        resp += "</MensagemRetorno>";
                    }
                    // A reply with neither notes nor messages still produces one E99 message, so
                    // the caller never receives an empty ListaMensagemRetorno.
                    if (resp == "")
                        resp = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Mensagem não retornada pela prefeitura. O Lote/Rps não foi recebido pela prefeitura</Mensagem></MensagemRetorno>";
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + resp + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro: " + e.Message);
                // Reached when the reply is not well-formed XML or the message layout is
                // unexpected; as in the send path, e.ToString() is inserted without XML escaping.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao>"
                         + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>"
                         + "<Mensagem>" + e.ToString() + "</Mensagem>"
                         + "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno>"
                         + "</ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Looks up one NFS-e by RPS identification. A reply containing CompNfse is wrapped through
        /// MontaCompNfse; otherwise its MensagemRetorno entries are copied. The SOAP call and
        /// everything before it can throw to the caller.
        /// </summary>
        public void LinxConsultarNfseRps(nfsetipos.LinxConsultarNfseRpsEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref String resposta)
        {
            Log.WriteLine("plugin_rlz_primavera_do_Leste LinxConsultarNfseRps " + VERSAO);
            nfse_rlz_primavera_do_Leste.ConsultarNfseRpsEnvio enviar = ConverteConsultarNfseRpsEnvio(envio);
            System.IO.Stream ms = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializador = new System.Xml.Serialization.XmlSerializer(typeof(nfse_rlz_primavera_do_Leste.ConsultarNfseRpsEnvio));
            serializador.Serialize(ms, enviar);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytes = new byte[ms.Length];
            ms.Read(bytes, 0, (int)ms.Length);
            string enviado = Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + enviado);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(enviado);
            ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_rlz_primavera_do_Leste.xsd", doc);

            proxy.NfseWSService ws = new proxy.NfseWSService();
            ws.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
            }
            string resp = ws.ConsultarNfsePorRps(CABECALHO, enviado);
            Log.WriteLine("RESPOSTA\r\n" + resp);
            try
            {
                // The test is a plain substring check on the raw text, so only an unprefixed
                // CompNfse start tag selects the success branch; a prefixed one falls through to
                // the message branch.
                if (resp.Contains("<CompNfse"))
                {
                    // This branch builds the response from the raw string without parsing it
                    // first, so a malformed reply that still contains CompNfse is passed to
                    // MontaCompNfse as is.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                      + "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + Funcoes.FunGenericas.MontaCompNfse(resp, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    System.Xml.XmlDocument doc1 = new System.Xml.XmlDocument();
                    doc1.LoadXml(resp);
                    System.Xml.XmlNodeList l = doc1.GetElementsByTagName("MensagemRetorno", "*");
                    resposta = "";
                    foreach (System.Xml.XmlNode n in l)
                    {
                        // The same positional mapping as in the batch query is used: child 0
                        // becomes Codigo and child 1 Mensagem, and a shorter entry throws into the
                        // catch below.
                        resposta += "<MensagemRetorno>" + "<Codigo>" + n.ChildNodes.Item(0).InnerText + "</Codigo>" + "<Mensagem>" + n.ChildNodes.Item(1).InnerText + "</Mensagem>";
                        if (n.ChildNodes.Item(2) != null && n.ChildNodes.Item(2).InnerText != "")
                            resposta += "<Correcao>" + n.ChildNodes.Item(2).InnerText + "</Correcao>";
                        resposta += "</MensagemRetorno>";
                    }
                    // The E99 fallback covers a reply that is neither a note nor a message list.
                    if (resposta == "")
                        resposta = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Mensagem não retornada pela prefeitura. O Lote/Rps não foi recebido pela prefeitura</Mensagem></MensagemRetorno>";
                    // Unlike the batch query, this response has no Situacao element; it only
                    // carries the message list.
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + resposta + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch
            {
                // The catch discards the exception and writes nothing to the log, so the fixed
                // text is the only trace the caller gets.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_janela_unica</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Query by NFS-e number is not offered for this service: the response comes from
        /// Rotinas.OperacaoNaoImplementada and no request is sent.
        /// </summary>
        public void LinxConsultarNfse(nfsetipos.LinxConsultarNfseEnvio envio, String url,System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref String resposta)
        {
            Log.WriteLine("plugin_rlz_primavera_do_Leste LinxConsultarNfse "+VERSAO);
            // ConverteConsultarNfseEnvio is not called here, so no range request is built for this
            // operation.
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        /// <summary>
        /// Maps a batch from the caller's nfsetipos types onto this service's schema classes field
        /// by field, creating every target object because the generated classes start with null
        /// members. It also applies the service's defaults and rules for versao, the RPS Id prefix,
        /// country codes and incidence municipality.
        /// </summary>
        public nfse_rlz_primavera_do_Leste.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(nfsetipos.LinxEnviarLoteRpsEnvio orig)
        {
            nfse_rlz_primavera_do_Leste.EnviarLoteRpsSincronoEnvio dest = new nfse_rlz_primavera_do_Leste.EnviarLoteRpsSincronoEnvio();
            dest.LoteRps = new nfse_rlz_primavera_do_Leste.tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            // The copied versao is overwritten at once, so the batch always declares 2.03 to match
            // CABECALHO, whatever the caller sent.
            dest.LoteRps.versao = "2.03";
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_rlz_primavera_do_Leste.tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_rlz_primavera_do_Leste.ItemChoiceType.Cnpj : nfse_rlz_primavera_do_Leste.ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // QuantidadeRps sizes the array and bounds the loop, so the source ListaRps must have
            // at least that many entries. With QuantidadeRps = 2 and a list of 3, the third RPS is
            // silently left out; with a list of 1, the second pass throws
            // IndexOutOfRangeException.
            dest.LoteRps.ListaRps = new nfse_rlz_primavera_do_Leste.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_rlz_primavera_do_Leste.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_rlz_primavera_do_Leste.tcInfDeclaracaoPrestacaoServico();
                nfse_rlz_primavera_do_Leste.tcInfDeclaracaoPrestacaoServico idps = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                // The idps0, rps0, servico0 and valores0 names are the source-side counterparts of
                // the target objects built in this iteration.
                nfsetipos.tcInfDeclaracaoPrestacaoServico idps0 = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                idps.Rps = new nfse_rlz_primavera_do_Leste.tcInfRps();
                nfse_rlz_primavera_do_Leste.tcInfRps rps = idps.Rps;
                nfsetipos.tcInfRps rps0 = idps0.Rps;

                idps.Competencia = idps0.Competencia;
                idps.Servico = new nfse_rlz_primavera_do_Leste.tcDadosServico();
                nfse_rlz_primavera_do_Leste.tcDadosServico servico = idps.Servico;
                nfsetipos.tcDadosServico servico0 = idps0.Servico;

                // The target Id is the source Id with a fixed prefix: a source Id of 123 becomes
                // rps:123.
                rps.Id = "rps:" + rps0.Id;
                rps.IdentificacaoRps = new nfse_rlz_primavera_do_Leste.tcIdentificacaoRps();
                rps.IdentificacaoRps.Numero = rps0.IdentificacaoRps.Numero;
                rps.IdentificacaoRps.Serie = rps0.IdentificacaoRps.Serie;
                rps.IdentificacaoRps.Tipo = rps0.IdentificacaoRps.Tipo;
                rps.DataEmissao = rps0.DataEmissao;
                rps.Status = rps0.Status;
                // The substituted-RPS reference and, below, the intermediary are always left
                // unset, so they are not sent even when the source carries them.
                rps.RpsSubstituido = null;
                // Each *Specified flag is copied together with its value, because XmlSerializer
                // writes an optional value-type element only when its flag is true.
                idps.RegimeEspecialTributacaoSpecified = idps0.RegimeEspecialTributacaoSpecified;//RegimeEspecialTributacao
                idps.RegimeEspecialTributacao = idps0.RegimeEspecialTributacao;
                idps.OptanteSimplesNacional = idps0.OptanteSimplesNacional;
                idps.IncentivoFiscal = idps0.IncentivoFiscal;

                servico.Valores = new nfse_rlz_primavera_do_Leste.tcValoresDeclaracaoServico();
                nfse_rlz_primavera_do_Leste.tcValoresDeclaracaoServico valores = servico.Valores;
                nfsetipos.tcValoresDeclaracaoServico valores0 = servico0.Valores;
                valores.ValorServicos = valores0.ValorServicos;
                valores.ValorDeducoes = valores0.ValorDeducoes;
                valores.ValorDeducoesSpecified = valores0.ValorDeducoesSpecified;
                valores.ValorPis = valores0.ValorPis;
                valores.ValorPisSpecified = valores0.ValorPisSpecified;
                valores.ValorCofins = valores0.ValorCofins;
                valores.ValorCofinsSpecified = valores0.ValorCofinsSpecified;
                valores.ValorInss = valores0.ValorInss;
                valores.ValorInssSpecified = valores0.ValorInssSpecified;
                valores.ValorIr = valores0.ValorIr;
                valores.ValorIrSpecified = valores0.ValorIrSpecified;
                valores.ValorCsll = valores0.ValorCsll;
                valores.ValorCsllSpecified = valores0.ValorCsllSpecified;
                valores.OutrasRetencoes = valores0.OutrasRetencoes;
                valores.OutrasRetencoesSpecified = valores0.OutrasRetencoesSpecified;
                valores.ValorIss = valores0.ValorIss;
                valores.ValorIssSpecified = valores0.ValorIssSpecified;
                valores.Aliquota = valores0.Aliquota;
                valores.AliquotaSpecified = valores0.AliquotaSpecified;
                valores.DescontoIncondicionado = valores0.DescontoIncondicionado;
                valores.DescontoIncondicionadoSpecified = valores0.DescontoIncondicionadoSpecified;
                valores.DescontoCondicionado = valores0.DescontoCondicionado;
                valores.DescontoCondicionadoSpecified = valores0.DescontoCondicionadoSpecified;
                servico.IssRetido = servico0.IssRetido;
                servico.ResponsavelRetencao = servico0.ResponsavelRetencao;
                // An unknown or unusual item code throws ArgumentException here, which aborts the
                // whole batch before anything is sent.
                servico.ItemListaServico = RetornaItemListaServico(servico0.ItemListaServico);
                servico.CodigoCnaeSpecified = servico0.CodigoCnaeSpecified;
                servico.CodigoCnae = servico0.CodigoCnae;
                servico.CodigoTributacaoMunicipio = servico0.CodigoTributacaoMunicipio;
                servico.Discriminacao = servico0.Discriminacao;
                servico.CodigoMunicipio = servico0.CodigoMunicipio;
                // The default country code is used when the source country is null or empty; any
                // non-empty source value replaces it.
                servico.CodigoPais = "1058";
                if (servico0.CodigoPais != null && servico0.CodigoPais != "")
                    servico.CodigoPais = servico0.CodigoPais;
                servico.ExigibilidadeISS = servico0.ExigibilidadeISS;
                servico.MunicipioIncidenciaSpecified = false;
                // MunicipioIncidencia is sent only for ExigibilidadeISS 1, 6 or 7 and then takes
                // the service's CodigoMunicipio; for every other value its Specified flag stays
                // false and the element is omitted.
                if (servico0.ExigibilidadeISS == 1 || servico0.ExigibilidadeISS == 6 || servico0.ExigibilidadeISS == 7)
                {
                    servico.MunicipioIncidenciaSpecified = true;
                    servico.MunicipioIncidencia = servico0.CodigoMunicipio;
                }
                servico.NumeroProcesso = servico0.NumeroProcesso;

                idps.Prestador = new nfse_rlz_primavera_do_Leste.tcIdentificacaoPrestador();
                idps.Prestador.CpfCnpj = new nfse_rlz_primavera_do_Leste.tcCpfCnpj();
                idps.Prestador.CpfCnpj.ItemElementName = idps0.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_rlz_primavera_do_Leste.ItemChoiceType.Cnpj : nfse_rlz_primavera_do_Leste.ItemChoiceType.Cpf;
                idps.Prestador.CpfCnpj.Item = idps0.Prestador.CpfCnpj.Item;
                idps.Prestador.InscricaoMunicipal = idps0.Prestador.InscricaoMunicipal;
                // For ExigibilidadeISS 4 the country can be overridden from the complement data,
                // which is indexed by the same i as the RPS list and must therefore have an entry
                // for every RPS in that case.
                if (servico0.ExigibilidadeISS == 4)
                {
                    // A null complement country keeps the value chosen above, but an empty string
                    // is still copied over it.
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                        servico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                }

                // Tomador and each of its sub-blocks (identification, CPF/CNPJ, address, contact)
                // are built only when the source has them, so missing parts stay null instead of
                // producing empty elements.
                if (idps0.Tomador != null)
                {
                    idps.Tomador = new nfse_rlz_primavera_do_Leste.tcDadosTomador();
                    nfse_rlz_primavera_do_Leste.tcDadosTomador tomador = idps.Tomador;
                    nfsetipos.tcDadosTomador tomador0 = idps0.Tomador;

                    if (tomador0.IdentificacaoTomador != null)
                    {
                        tomador.IdentificacaoTomador = new nfse_rlz_primavera_do_Leste.tcIdentificacaoTomador();
                        if (tomador0.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomador.IdentificacaoTomador.CpfCnpj = new nfse_rlz_primavera_do_Leste.tcCpfCnpj();
                            tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = tomador0.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_rlz_primavera_do_Leste.ItemChoiceType.Cnpj : nfse_rlz_primavera_do_Leste.ItemChoiceType.Cpf;
                            tomador.IdentificacaoTomador.CpfCnpj.Item = tomador0.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        tomador.IdentificacaoTomador.InscricaoMunicipal = tomador0.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomador.RazaoSocial = tomador0.RazaoSocial;
                    if (tomador0.Endereco != null)
                    {
                        tomador.Endereco = new nfse_rlz_primavera_do_Leste.tcEndereco();
                        tomador.Endereco.Endereco = tomador0.Endereco.Endereco;
                        tomador.Endereco.Numero = tomador0.Endereco.Numero;
                        tomador.Endereco.Complemento = tomador0.Endereco.Complemento;
                        tomador.Endereco.Bairro = tomador0.Endereco.Bairro;
                        tomador.Endereco.CodigoMunicipioSpecified = tomador0.Endereco.CodigoMunicipioSpecified;
                        tomador.Endereco.CodigoMunicipio = tomador0.Endereco.CodigoMunicipio;
                        // The state goes through SelecionaUF, so an unrecognised abbreviation
                        // becomes DF and a null one throws.
                        tomador.Endereco.Uf = SelecionaUF(tomador0.Endereco.Uf);
                        // A zero country code on the tomador address falls back to the default;
                        // any other number is written out with ToString.
                        if (tomador0.Endereco.CodigoPais == 0 || tomador0.Endereco.CodigoPais.Equals(""))
                            tomador.Endereco.CodigoPais = "1058";
                        else
                            tomador.Endereco.CodigoPais = tomador0.Endereco.CodigoPais.ToString();
                        tomador.Endereco.Cep = tomador0.Endereco.Cep;
                    }
                    if (tomador0.Contato != null)
                    {
                        tomador.Contato = new nfse_rlz_primavera_do_Leste.tcContato();
                        tomador.Contato.Telefone = tomador0.Contato.Telefone;
                        tomador.Contato.Email = tomador0.Contato.Email;
                    }
                }

                // As with RpsSubstituido, no intermediary is ever sent.
                idps.Intermediario = null;
            }
            return dest;
        }

        /// <summary>
        /// Builds the batch-query request from the provider's CPF/CNPJ, municipal registration and
        /// the protocol number.
        /// </summary>
        public nfse_rlz_primavera_do_Leste.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.LinxConsultarLoteRpsEnvio orig)
        {
            nfse_rlz_primavera_do_Leste.ConsultarLoteRpsEnvio dest = new nfse_rlz_primavera_do_Leste.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_rlz_primavera_do_Leste.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_rlz_primavera_do_Leste.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_rlz_primavera_do_Leste.ItemChoiceType.Cnpj : nfse_rlz_primavera_do_Leste.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            // The protocol is the value the service returned for the batch and is copied
            // unchanged.
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return dest;
        }

        /// <summary>
        /// Builds the query-by-RPS request from the provider identification and the RPS number,
        /// series and type.
        /// </summary>
        public nfse_rlz_primavera_do_Leste.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.LinxConsultarNfseRpsEnvio orig)
        {
            nfse_rlz_primavera_do_Leste.ConsultarNfseRpsEnvio dest = new nfse_rlz_primavera_do_Leste.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_rlz_primavera_do_Leste.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_rlz_primavera_do_Leste.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_rlz_primavera_do_Leste.ItemChoiceType.Cnpj : nfse_rlz_primavera_do_Leste.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_rlz_primavera_do_Leste.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return dest;
        }


        /// <summary>
        /// Builds a query by NFS-e number range: the provider plus an initial and a final number,
        /// each passed through retornaNumeroNfse.
        /// </summary>
        public nfse_rlz_primavera_do_Leste.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.LinxConsultarNfseEnvio orig)
        {
            Log.WriteLine("jj1");
            nfse_rlz_primavera_do_Leste.ConsultarNfseFaixaEnvio dest = new nfse_rlz_primavera_do_Leste.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_rlz_primavera_do_Leste.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_rlz_primavera_do_Leste.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_rlz_primavera_do_Leste.ItemChoiceType.Cnpj : nfse_rlz_primavera_do_Leste.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_rlz_primavera_do_Leste.ConsultarNfseFaixaEnvioFaixa();
            // Both range ends go through the same conversion helper, so they are formatted the
            // same way as the number in a cancellation request.
            dest.Faixa.NumeroNfseInicial = Funcoes.FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
            dest.Faixa.NumeroNfseFinal = Funcoes.FunGenericas.retornaNumeroNfse(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);
            // The page number is copied unchanged from the source request.
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return dest;
        }

        /// <summary>
        /// Builds a cancellation request for one NFS-e: the request Id, the note identification
        /// (CPF/CNPJ, municipal registration, number, municipality) and the cancellation code.
        /// </summary>
        public nfse_rlz_primavera_do_Leste.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.LinxCancelarNfseEnvio orig)
        {
            nfse_rlz_primavera_do_Leste.CancelarNfseEnvio dest = new nfse_rlz_primavera_do_Leste.CancelarNfseEnvio();
            dest.Pedido = new nfse_rlz_primavera_do_Leste.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_rlz_primavera_do_Leste.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_rlz_primavera_do_Leste.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_rlz_primavera_do_Leste.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_rlz_primavera_do_Leste.ItemChoiceType.Cnpj : nfse_rlz_primavera_do_Leste.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Funcoes.FunGenericas.retornaNumeroNfse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // Setting the flag to true makes XmlSerializer always write CodigoCancelamento, even
            // when the copied value is the type's default.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }

        /// <summary>
        /// Chooses between rebuilding an error list and rebuilding a protocol receipt, and wraps
        /// the result in EnviarLoteRpsResposta. Exceptions from either path are caught by the
        /// batch-sending method and turned into E99.
        /// </summary>
        string ConverteEnviarLoteRpsResposta(string resp, string numeroLote)
        {
            string resposta = "";
            // The check is a substring test on the raw reply, so any reply whose text mentions
            // ListaMensagemRetorno, including ListaMensagemRetornoLote, goes through the message
            // path.
            if (resp.Contains("ListaMensagemRetornoLote") || resp.Contains("ListaMensagemRetorno"))
            {
                resposta = ConverteListaMensagemRetorno(resp);
            }
            else
            {
                resposta = ConverteProtocolo(resp, numeroLote);
            }
            return "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + resposta + "</EnviarLoteRpsResposta>";
        }

        /// <summary>
        /// Copies each MensagemRetorno entry into a new ListaMensagemRetorno, keeping only Codigo,
        /// Mensagem and Correcao children and rewriting one specific server error text.
        /// </summary>
        string ConverteListaMensagemRetorno(string resp)
        {
            string resposta = "<ListaMensagemRetorno>";
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(resp);
            // Without a namespace argument GetElementsByTagName matches the qualified name, so
            // prefixed MensagemRetorno elements are not found and the result is an empty list.
            System.Xml.XmlNodeList l = doc.GetElementsByTagName("MensagemRetorno");
            for (int j = 0; j < l.Count; j++)
            {
                resposta += "<MensagemRetorno>";
                System.Xml.XmlNode m = l[j];
                // Children are matched by local name in document order, so their order is kept and
                // any child with another name is skipped.
                foreach (System.Xml.XmlNode m1 in m)
                {
                    if (m1.LocalName.Equals("Codigo"))
                    {
                        resposta += "<Codigo>" + m1.InnerText + "</Codigo>";
                    }
                    if (m1.LocalName.Equals("Mensagem"))
                    {
                        // Only an exact match of this server text is replaced with a readable
                        // message; every other message is copied through unchanged.
                        if (m1.InnerText == "ERRO_500.000 At procedure 'SPD_GRAVA_NOTA_ELETRONICA' line: 117, col: 10")
                            resposta += "<Mensagem>Número RPS incorreto!</Mensagem>";
                        else
                            resposta += "<Mensagem>" + m1.InnerText + "</Mensagem>";
                    }
                    if (m1.LocalName.Equals("Correcao"))
                    {
                        resposta += "<Correcao>" + m1.InnerText + "</Correcao>";
                    }
                }
                resposta += "</MensagemRetorno>";
            }
            resposta += "</ListaMensagemRetorno>";
            return resposta;
        }

        /// <summary>
        /// Rebuilds the success receipt from the batch number that was sent plus the first
        /// DataRecebimento and Protocolo elements found in the reply.
        /// </summary>
        string ConverteProtocolo(string resp, string numeroLote)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(resp);
            // If either element is missing, the indexer returns null and InnerText throws
            // NullReferenceException, which the caller turns into an E99 response.
            return "<NumeroLote>" + numeroLote + "</NumeroLote>" + "<DataRecebimento>" + doc.GetElementsByTagName("DataRecebimento")[0].InnerText + "</DataRecebimento>" +
                    "<Protocolo>" + doc.GetElementsByTagName("Protocolo")[0].InnerText + "</Protocolo>";

        }

        /// <summary>
        /// Maps a two-letter state abbreviation to the schema enum without regard to case; for
        /// example mt gives MT. Any unlisted value, such as XX or an empty string, falls back to
        /// DF, and a null argument throws at ToUpper.
        /// </summary>
        public nfse_rlz_primavera_do_Leste.tsUf SelecionaUF(string estado)
        {
            if (estado.ToUpper().Equals("AC")) return nfse_rlz_primavera_do_Leste.tsUf.AC;
            if (estado.ToUpper().Equals("AL")) return nfse_rlz_primavera_do_Leste.tsUf.AL;
            if (estado.ToUpper().Equals("AM")) return nfse_rlz_primavera_do_Leste.tsUf.AM;
            if (estado.ToUpper().Equals("AP")) return nfse_rlz_primavera_do_Leste.tsUf.AP;
            if (estado.ToUpper().Equals("BA")) return nfse_rlz_primavera_do_Leste.tsUf.BA;
            if (estado.ToUpper().Equals("CE")) return nfse_rlz_primavera_do_Leste.tsUf.CE;
            if (estado.ToUpper().Equals("DF")) return nfse_rlz_primavera_do_Leste.tsUf.DF;
            if (estado.ToUpper().Equals("ES")) return nfse_rlz_primavera_do_Leste.tsUf.ES;
            if (estado.ToUpper().Equals("GO")) return nfse_rlz_primavera_do_Leste.tsUf.GO;
            if (estado.ToUpper().Equals("MA")) return nfse_rlz_primavera_do_Leste.tsUf.MA;
            if (estado.ToUpper().Equals("MG")) return nfse_rlz_primavera_do_Leste.tsUf.MG;
            if (estado.ToUpper().Equals("MS")) return nfse_rlz_primavera_do_Leste.tsUf.MS;
            if (estado.ToUpper().Equals("MT")) return nfse_rlz_primavera_do_Leste.tsUf.MT;
            if (estado.ToUpper().Equals("PA")) return nfse_rlz_primavera_do_Leste.tsUf.PA;
            if (estado.ToUpper().Equals("PB")) return nfse_rlz_primavera_do_Leste.tsUf.PB;
            if (estado.ToUpper().Equals("PE")) return nfse_rlz_primavera_do_Leste.tsUf.PE;
            if (estado.ToUpper().Equals("PI")) return nfse_rlz_primavera_do_Leste.tsUf.PI;
            if (estado.ToUpper().Equals("PR")) return nfse_rlz_primavera_do_Leste.tsUf.PR;
            if (estado.ToUpper().Equals("RJ")) return nfse_rlz_primavera_do_Leste.tsUf.RJ;
            if (estado.ToUpper().Equals("RN")) return nfse_rlz_primavera_do_Leste.tsUf.RN;
            if (estado.ToUpper().Equals("RO")) return nfse_rlz_primavera_do_Leste.tsUf.RO;
            if (estado.ToUpper().Equals("RR")) return nfse_rlz_primavera_do_Leste.tsUf.RR;
            if (estado.ToUpper().Equals("RS")) return nfse_rlz_primavera_do_Leste.tsUf.RS;
            if (estado.ToUpper().Equals("SC")) return nfse_rlz_primavera_do_Leste.tsUf.SC;
            if (estado.ToUpper().Equals("SE")) return nfse_rlz_primavera_do_Leste.tsUf.SE;
            if (estado.ToUpper().Equals("SP")) return nfse_rlz_primavera_do_Leste.tsUf.SP;
            if (estado.ToUpper().Equals("TO")) return nfse_rlz_primavera_do_Leste.tsUf.TO;
            // The fallback means a wrong state abbreviation is sent as DF rather than rejected.
            return nfse_rlz_primavera_do_Leste.tsUf.DF;
        }

        /// <summary>
        /// Maps a service list item code to the schema enum. Codes written as NN.NN match directly,
        /// and four-character codes without a dot are split into that form first. Any other value
        /// throws ArgumentException naming the normalised code.
        /// </summary>
        public nfse_rlz_primavera_do_Leste.tsItemListaServico RetornaItemListaServico(string item)
        {
            // Normalisation example: 0101 becomes 01.01, while 101 (three characters) or 1.01 is
            // left as is and then fails to match. A null item throws NullReferenceException here.
            if (!item.Contains(".") && item.Length == 4)
                item = item.Substring(0,2) + "." + item.Substring(item.Length - 2, 2);
            switch (item)
            {
                case "01.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0101;
                case "01.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0102;
                case "01.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0103;
                case "01.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0104;
                case "01.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0105;
                case "01.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0106;
                case "01.07": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0107;
                case "01.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0108;
                case "02.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0201;
                case "03.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0302;
                case "03.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0303;
                case "03.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0304;
                case "03.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0305;
                case "04.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0401;
                case "04.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0402;
                case "04.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0403;
                case "04.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0404;
                case "04.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0405;
                case "04.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0406;
                case "04.07": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0407;
                case "04.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0408;
                case "04.09": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0409;
                case "04.10": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0410;
                case "04.11": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0411;
                case "04.12": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0412;
                case "04.13": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0413;
                case "04.14": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0414;
                case "04.15": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0415;
                case "04.16": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0416;
                case "04.17": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0417;
                case "04.18": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0418;
                case "04.19": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0419;
                case "04.20": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0420;
                case "04.21": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0421;
                case "04.22": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0422;
                case "04.23": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0423;
                case "05.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0501;
                case "05.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0502;
                case "05.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0503;
                case "05.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0504;
                case "05.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0505;
                case "05.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0506;
                case "05.07": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0507;
                case "05.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0508;
                case "05.09": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0509;
                case "06.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0601;
                case "06.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0602;
                case "06.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0603;
                case "06.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0604;
                case "06.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0605;
                case "07.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0701;
                case "07.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0702;
                case "07.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0703;
                case "07.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0704;
                case "07.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0705;
                case "07.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0706;
                case "07.07": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0707;
                case "07.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0708;
                case "07.09": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0709;
                case "07.10": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0710;
                case "07.11": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0711;
                case "07.12": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0712;
                case "07.13": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0713;
                case "07.16": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0716;
                case "07.17": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0717;
                case "07.18": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0718;
                case "07.19": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0719;
                case "07.20": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0720;
                case "07.21": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0721;
                case "07.22": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0722;
                case "08.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0801;
                case "08.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0802;
                case "09.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0901;
                case "09.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0902;
                case "09.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item0903;
                case "10.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1001;
                case "10.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1002;
                case "10.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1003;
                case "10.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1004;
                case "10.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1005;
                case "10.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1006;
                case "10.07": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1007;
                case "10.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1008;
                case "10.09": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1009;
                case "10.10": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1010;
                case "11.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1101;
                case "11.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1102;
                case "11.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1103;
                case "11.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1104;
                case "12.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1201;
                case "12.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1202;
                case "12.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1203;
                case "12.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1204;
                case "12.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1205;
                case "12.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1206;
                case "12.07": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1207;
                case "12.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1208;
                case "12.09": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1209;
                case "12.10": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1210;
                case "12.11": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1211;
                case "12.12": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1212;
                case "12.13": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1213;
                case "12.14": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1214;
                case "12.15": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1215;
                case "12.16": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1216;
                case "12.17": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1217;
                case "13.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1302;
                case "13.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1303;
                case "13.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1304;
                case "13.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1305;
                case "14.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1401;
                case "14.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1402;
                case "14.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1403;
                case "14.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1404;
                case "14.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1405;
                case "14.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1406;
                case "14.07": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1407;
                case "14.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1408;
                case "14.09": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1409;
                case "14.10": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1410;
                case "14.11": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1411;
                case "14.12": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1412;
                case "14.13": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1413;
                case "15.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1501;
                case "15.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1502;
                case "15.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1503;
                case "15.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1504;
                case "15.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1505;
                case "15.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1506;
                case "15.07": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1507;
                case "15.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1508;
                case "15.09": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1509;
                case "15.10": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1510;
                case "15.11": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1511;
                case "15.12": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1512;
                case "15.13": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1513;
                case "15.14": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1514;
                case "15.15": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1515;
                case "15.16": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1516;
                case "15.17": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1517;
                case "15.18": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1518;
                case "16.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1601;
                case "17.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1701;
                case "17.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1702;
                case "17.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1703;
                case "17.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1704;
                case "17.05": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1705;
                case "17.06": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1706;
                case "17.08": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1708;
                case "17.09": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1709;
                case "17.10": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1710;
                case "17.11": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1711;
                case "17.12": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1712;
                case "17.13": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1713;
                case "17.14": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1714;
                case "17.15": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1715;
                case "17.16": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1716;
                case "17.17": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1717;
                case "17.18": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1718;
                case "17.19": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1719;
                case "17.20": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1720;
                case "17.21": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1721;
                case "17.22": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1722;
                case "17.23": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1723;
                case "17.24": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1724;
                case "18.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1801;
                case "19.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item1901;
                case "20.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2001;
                case "20.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2002;
                case "20.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2003;
                case "21.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2101;
                case "22.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2201;
                case "23.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2301;
                case "24.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2401;
                case "25.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2501;
                case "25.02": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2502;
                case "25.03": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2503;
                case "25.04": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2504;
                case "26.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2601;
                case "27.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2701;
                case "28.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2801;
                case "29.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item2901;
                case "30.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3001;
                case "31.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3101;
                case "32.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3201;
                case "33.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3301;
                case "34.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3401;
                case "35.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3501;
                case "36.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3601;
                case "37.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3701;
                case "38.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3801;
                case "39.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item3901;
                case "40.01": return nfse_rlz_primavera_do_Leste.tsItemListaServico.Item4001;
                // Only the codes listed above are accepted; a code that is well formed but not
                // listed also lands here.
                default: throw new ArgumentException("ItemListaServico não encontrado na lista de serviços: " + item);
            }
        }

        /// <summary>
        /// Reparses the serialized request with XElement, drops the root's xsd and xsi attributes,
        /// and returns the text behind a plain XML declaration that names no encoding.
        /// </summary>
        public string RemoverAtributosXSDeXSI(string xmlString)
        {
            // This log line carries only the method name, not the XML itself.
            Log.WriteLine("RemoverAtributosXSDeXSI\n");
            // Carregar o XML
            System.Xml.Linq.XElement xmlDoc = System.Xml.Linq.XElement.Parse(xmlString);

            // Encontrar e remover os atributos "xsd" e "xsi"
            var attributesToRemove = xmlDoc.Attributes().Where(attr => attr.Name.LocalName.Equals("xsd") || attr.Name.LocalName.Equals("xsi")).ToList();
            // The filter reads only the root element's own attributes and matches by local name,
            // which catches the xmlns:xsd and xmlns:xsi declarations that XmlSerializer adds;
            // declarations on nested elements are left alone.
            foreach (var attr in attributesToRemove)
            {
                attr.Remove();
            }

            // Converter o XML de volta para string
            string resultString = "<?xml version=\"1.0\"?>" + Environment.NewLine + xmlDoc;
            // XElement's string form is indented, so the returned text is reformatted compared
            // with the serializer's original output.
            return resultString;
        }
    }
}
