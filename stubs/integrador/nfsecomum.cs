// Stand-in for the integrator's library nfsecomum: the plug-in interface and the routines the plug-in calls.
using System;
using System.IO;
using System.Xml;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void LinxEnviarLoteRpsSincrono(nfsetipos.LinxEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void LinxConsultarLoteRps(nfsetipos.LinxConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta);
        void LinxConsultarNfseRps(nfsetipos.LinxConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta);
        void LinxConsultarNfse(nfsetipos.LinxConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nfse.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class ValidadorXml
    {
        public static void ValidaXML(string ns, string xsd, XmlDocument doc)
        {
            doc.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xsd));
            string erros = "";
            doc.Validate((s, e) => erros += e.Message + Environment.NewLine);
            if (erros != "")
                throw new Exception("XML recusado pelo esquema " + xsd + ":" + Environment.NewLine + erros);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>"
                 + "<Mensagem>Operação " + operacao + " não implementada para este município.</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
