// The example host: does the integrator's part for one operation of the plug-in. It creates the
// plug-in, reads the request file, loads the certificate when one is given, calls the operation
// against the URL and prints the reply. Run it in a folder that holds integrador_nfse.xml.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace exemplo
{
    /// <summary>
    /// Command-line driver for one plug-in call. Main checks the argument count and opens the
    /// optional certificate, Executa picks the branch by the exact operation name, and Le&lt;T&gt;
    /// turns the request file into the nfsetipos envelope class that branch expects. The plug-in
    /// gets the URL and certificate unchanged and writes its answer into a ref string, which
    /// Executa returns for Main to print.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Versao needs only the operation name, and every other name needs at least the
            // request file and the URL. So "ConsultarNfse x.xml" with two arguments prints the
            // usage and exits with 1. An unknown name with three or more arguments passes this
            // check and fails later, in Executa.
            if (args.Length == 0 || (args[0] != "Versao" && args.Length < 3))
            {
                Console.Error.WriteLine("usage: exemplo.exe <operation> <request.xml> <url> [certificate.pfx password]");
                Console.Error.WriteLine("operations: Versao, EnviarLoteRps, EnviarLoteRpsSincrono, ConsultarLoteRps, ConsultarNfseRps, ConsultarNfse, CancelarNfse");
                return 1;
            }
            // The certificate is opened only when both its file and its password are present,
            // which means five arguments or more. With exactly four arguments the path is ignored
            // and null goes to the plug-in.
            X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
            // A missing file or URL becomes null, which only Versao tolerates. An
            // ArgumentException for an unknown operation, or an error from Le while reading, is
            // not caught here and ends the program.
            Console.WriteLine(Executa(args[0], args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null, certificado));
            return 0;
        }

        /// <summary>
        /// Returns the reply instead of printing it, so it can also be called without Main.
        /// resposta starts as "" and stays "" if the plug-in writes nothing into it.
        /// </summary>
        public static string Executa(string operacao, string arquivo, string url, X509Certificate2 certificado)
        {
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_imperatriz();
            string resposta = "";
            switch (operacao)
            {
                case "Versao":
                    string producao = "", homologacao = "";
                    // Versao is the only branch that returns directly. Every other branch breaks
                    // out to the shared return of resposta.
                    plugin.Versao(ref resposta);
                    plugin.RetornaURLs(ref producao, ref homologacao);
                    return resposta + Environment.NewLine + producao + Environment.NewLine + homologacao;
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // The values 3 and 5 are passed as the tentativas and intervalo arguments of
                    // the interface. How they are used is up to the plug-in.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 3, 5, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                default:
                    throw new ArgumentException("Unknown operation: " + operacao);
            }
            return resposta;
        }

        /// <summary>
        /// T must be the class whose XmlRoot matches the file's root element name and namespace;
        /// otherwise Deserialize throws InvalidOperationException. The using block closes the
        /// stream in that case as well.
        /// </summary>
        public static T Le<T>(string arquivo)
        {
            using (FileStream leitor = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
