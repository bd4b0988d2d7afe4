// Stand-in for the RLZ NFS-e web service of Primavera do Leste (ABRASF 2.03, SOAP 1.1 document/literal) on 127.0.0.1.
// It keeps the lots and RPS it receives in memory and answers from them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace rlz_webservice
{
    public class ServidorRlz
    {
        static readonly XNamespace Nfse = "http://www.abrasf.org.br/nfse.xsd";
        static readonly XNamespace Ws = "http://nfse.abrasf.org.br";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        readonly HttpListener ouvinte = new HttpListener();
        readonly Dictionary<string, List<XElement>> lotes = new Dictionary<string, List<XElement>>();
        readonly Dictionary<string, XElement> rpsRecebidos = new Dictionary<string, XElement>();
        int ultimoProtocolo, ultimaNfse;

        public ServidorRlz(int porta)
        {
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Iniciar()
        {
            ouvinte.Start();
            new Thread(() =>
            {
                while (ouvinte.IsListening)
                {
                    try { Atender(ouvinte.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Parar()
        {
            ouvinte.Close();
        }

        void Atender(HttpListenerContext contexto)
        {
            XElement corpo;
            try
            {
                XElement pedido = XDocument.Load(contexto.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                string operacao = pedido.Name.LocalName.Replace("Request", "");
                XElement dados = XElement.Parse(pedido.Elements().First(e => e.Name.LocalName == "nfseDadosMsg").Value);
                XElement saida = Responder(operacao, dados);
                corpo = new XElement(Ws + (operacao + "Response"), new XElement(Ws + "outputXML", saida.ToString(SaveOptions.DisableFormatting)));
            }
            catch (Exception e)
            {
                contexto.Response.StatusCode = 500;
                corpo = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", corpo)).ToString());
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        XElement Responder(string operacao, XElement dados)
        {
            switch (operacao)
            {
                case "RecepcionarLoteRpsSincrono":
                    return RecepcionarLoteRps(dados);
                case "ConsultarLoteRps":
                    List<XElement> lote;
                    if (lotes.TryGetValue(dados.Element(Nfse + "Protocolo").Value + "|" + CpfCnpj(dados), out lote))
                        return new XElement(Nfse + "ConsultarLoteRpsResposta", new XElement(Nfse + "Situacao", 4), new XElement(Nfse + "ListaNfse", lote));
                    return new XElement(Nfse + "ConsultarLoteRpsResposta", new XElement(Nfse + "ListaMensagemRetorno",
                        Mensagem("E92", "Lote não encontrado para o Protocolo " + dados.Element(Nfse + "Protocolo").Value + " e o Prestador informado.", null)));
                case "ConsultarNfsePorRps":
                    XElement compNfse;
                    if (rpsRecebidos.TryGetValue(ChaveRps(dados), out compNfse))
                        return new XElement(Nfse + "ConsultarNfseRpsResposta", compNfse);
                    return new XElement(Nfse + "ConsultarNfseRpsResposta", new XElement(Nfse + "ListaMensagemRetorno",
                        Mensagem("E93", "RPS não encontrado: " + DescreveRps(dados) + ".", null)));
                default:
                    throw new NotSupportedException("Operação não atendida: " + operacao);
            }
        }

        XElement RecepcionarLoteRps(XElement dados)
        {
            XElement loteRps = dados.Element(Nfse + "LoteRps");
            List<XElement> declaracoes = loteRps.Element(Nfse + "ListaRps").Elements(Nfse + "Rps").Select(r => r.Element(Nfse + "InfDeclaracaoPrestacaoServico")).ToList();
            List<XElement> repetidas = declaracoes.Where(d => rpsRecebidos.ContainsKey(ChaveRps(d))).ToList();
            if (repetidas.Count > 0)
                return new XElement(Nfse + "EnviarLoteRpsSincronoResposta", new XElement(Nfse + "ListaMensagemRetornoLote",
                    repetidas.Select(d => Mensagem("E10", "RPS já informado: " + DescreveRps(d) + ".", "Envie o lote sem os RPS já recebidos."))));

            string agora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string protocolo = (++ultimoProtocolo).ToString();
            List<XElement> lote = new List<XElement>();
            foreach (XElement declaracao in declaracoes)
            {
                XElement compNfse = new XElement(Nfse + "CompNfse", new XElement(Nfse + "Nfse", new XAttribute("versao", "2.03"), new XElement(Nfse + "InfNfse",
                    new XElement(Nfse + "Numero", ++ultimaNfse),
                    new XElement(Nfse + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper()),
                    new XElement(Nfse + "DataEmissao", agora),
                    new XElement(Nfse + "DeclaracaoPrestacaoServico", declaracao))));
                rpsRecebidos[ChaveRps(declaracao)] = compNfse;
                lote.Add(compNfse);
            }
            lotes[protocolo + "|" + CpfCnpj(loteRps)] = lote;
            return new XElement(Nfse + "EnviarLoteRpsSincronoResposta", new XElement(Nfse + "NumeroLote", loteRps.Element(Nfse + "NumeroLote").Value),
                new XElement(Nfse + "DataRecebimento", agora), new XElement(Nfse + "Protocolo", protocolo), new XElement(Nfse + "ListaNfse", lote));
        }

        static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(Nfse + "MensagemRetorno", new XElement(Nfse + "Codigo", codigo), new XElement(Nfse + "Mensagem", mensagem), correcao == null ? null : new XElement(Nfse + "Correcao", correcao));
        }

        // The CpfCnpj of the element itself or of its Prestador.
        static string CpfCnpj(XElement elemento)
        {
            return (elemento.Element(Nfse + "CpfCnpj") ?? elemento.Element(Nfse + "Prestador").Element(Nfse + "CpfCnpj")).Value;
        }

        // An RPS is known by its Prestador and its IdentificacaoRps, in a declaration or in a query.
        static string ChaveRps(XElement elemento)
        {
            return CpfCnpj(elemento) + "|" + DescreveRps(elemento);
        }

        static string DescreveRps(XElement elemento)
        {
            XElement identificacao = elemento.Descendants(Nfse + "IdentificacaoRps").First();
            return string.Join(", ", identificacao.Elements().Select(e => e.Name.LocalName + " " + e.Value));
        }
    }
}
