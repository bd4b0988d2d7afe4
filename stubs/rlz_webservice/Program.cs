// Stand-in for the RLZ NFS-e web service of Primavera do Leste: mono rlz_webservice.exe [port]
using System;
using System.Threading;

namespace rlz_webservice
{
    static class Program
    {
        static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8085;
            new ServidorRlz(porta).Iniciar();
            Console.WriteLine("Web service RLZ (stand-in): http://127.0.0.1:" + porta + "/webservice/nfse");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
