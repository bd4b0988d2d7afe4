// Stand-in for the integrator's library Funcoes: the generic routines the plug-in calls.
using System.Linq;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string MontaCompNfse(string xml, string cnpj)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            string resultado = "";
            foreach (XmlNode comp in doc.GetElementsByTagName("CompNfse", "*"))
            {
                XmlNode inf = Filho(comp, "Nfse", "InfNfse");
                XmlNode decl = Filho(inf, "DeclaracaoPrestacaoServico", "InfDeclaracaoPrestacaoServico");
                XmlNode rps = Filho(decl, "Rps");
                resultado += "<CompNfse><Nfse versao=\"2.03\"><InfNfse>" + Elementos(inf, "Numero", "CodigoVerificacao", "DataEmissao")
                    + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" + Elementos(Filho(rps, "IdentificacaoRps"), "Numero", "Serie", "Tipo") + "</IdentificacaoRps>"
                    + Elementos(rps, "DataEmissao", "Status") + "</Rps>" + Elementos(decl, "Competencia")
                    + "<Prestador><CpfCnpj><Cnpj>" + cnpj + "</Cnpj></CpfCnpj></Prestador>" + Elementos(decl, "OptanteSimplesNacional", "IncentivoFiscal")
                    + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
            }
            return resultado;
        }

        public static string retornaNumeroNfse(string numero)
        {
            return new string(numero.Where(char.IsDigit).ToArray()).TrimStart('0');
        }

        static XmlNode Filho(XmlNode no, params string[] caminho)
        {
            foreach (string nome in caminho)
                no = no?.ChildNodes.Cast<XmlNode>().FirstOrDefault(f => f.LocalName == nome);
            return no;
        }

        static string Elementos(XmlNode no, params string[] nomes)
        {
            return string.Concat(nomes.Select(n => "<" + n + ">" + System.Security.SecurityElement.Escape(Filho(no, n)?.InnerText ?? "") + "</" + n + ">"));
        }
    }
}
