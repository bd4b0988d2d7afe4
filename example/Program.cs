// The integrator's part: loads plugin_rlz_primavera_do_Leste.dll from its folder, as the integrator does, and calls it
// only through nfsecomum.IPluginSolucao on a request read from a file.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace example
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // The DLL path is built from the executable's base directory rather than the
                // current working directory, so the plug-in must sit beside this program however
                // it is started.
                Assembly dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_rlz_primavera_do_Leste.dll"));
                // This takes the first type in the DLL that can be assigned to IPluginSolucao.
                // First throws if there is none, and CreateInstance needs a public parameterless
                // constructor; both failures end in the catch below.
                IPluginSolucao plugin = (IPluginSolucao)Activator.CreateInstance(dll.GetTypes().First(t => typeof(IPluginSolucao).IsAssignableFrom(t)));
                string resposta = "", producao = "", homologacao = "";
                // A missing first argument throws here and is reported as an error. "versao" needs
                // no further arguments.
                if (args[0] == "versao")
                {
                    plugin.Versao(ref resposta);
                    Console.WriteLine("Versao: " + resposta);
                    plugin.RetornaURLs(ref producao, ref homologacao);
                    Console.WriteLine("Producao: " + producao + Environment.NewLine + "Homologacao: " + homologacao);
                    return 0;
                }
                // Every other command expects the request file in args[1] and the endpoint URL in
                // args[2].
                string url = args[2];
                // A certificate is loaded only when both its path and its password are given. With
                // exactly four arguments the path is ignored and null is passed.
                X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
                switch (args[0])
                {
                    case "enviar":
                        plugin.LinxEnviarLoteRpsSincrono(Ler<nfsetipos.LinxEnviarLoteRpsEnvio>(args[1]), url, certificado, 3, 1000, ref resposta);
                        break;
                    case "consultarlote":
                        plugin.LinxConsultarLoteRps(Ler<nfsetipos.LinxConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "consultarrps":
                        plugin.LinxConsultarNfseRps(Ler<nfsetipos.LinxConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "consultarnfse":
                        plugin.LinxConsultarNfse(Ler<nfsetipos.LinxConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    default:
                        throw new ArgumentException("Comando desconhecido: " + args[0]);
                }
                // The plug-in fills resposta by ref, and it is printed exactly as returned.
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception e)
            {
                // Any failure, whether bad arguments, an unreadable file, bad XML or an error from
                // the plug-in, prints only the message and returns exit code 1.
                Console.WriteLine("Erro: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// The whole file must deserialize as T, so its root element has to match T's XML mapping.
        /// Otherwise XmlSerializer throws. The stream is closed even then.
        /// </summary>
        static T Ler<T>(string arquivo)
        {
            using (FileStream fs = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
        }
    }
}
