// Substituto do integrador: carrega o plugin, mostra versão e URLs e chama uma operação com a requisição de um arquivo.
// Uso: Integrador <plugin.dll> [<operacao> <envio.xml> [<url> [<certificado.pfx> <senha>]]]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace Integrador
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length == 2)
            {
                Console.Error.WriteLine("Uso: Integrador <plugin.dll> [<operacao> <envio.xml> [<url> [<certificado.pfx> <senha>]]]");
                return 1;
            }

            Type tipo = Assembly.LoadFrom(args[0]).GetTypes().First(t => typeof(IPluginSolucao).IsAssignableFrom(t) && !t.IsAbstract);
            IPluginSolucao plugin = (IPluginSolucao)Activator.CreateInstance(tipo);

            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versao: " + versao);
            Console.WriteLine("URL producao: " + producao);
            Console.WriteLine("URL homologacao: " + homologacao);
            if (args.Length < 3)
                return 0;

            string url = args.Length > 3 ? args[3] : "";
            X509Certificate2 certificado = args.Length > 5 ? new X509Certificate2(args[4], args[5]) : null;
            string resposta = "";
            switch (args[1])
            {
                case "EnviarLoteRps":         plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, ref resposta); break;
                case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, 1, 1, ref resposta); break;
                case "ConsultarLoteRps":      plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[2]), url, certificado, ref resposta); break;
                case "ConsultarNfseRps":      plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[2]), url, certificado, ref resposta); break;
                case "ConsultarNfse":         plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[2]), url, certificado, ref resposta); break;
                case "CancelarNfse":          plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[2]), url, certificado, ref resposta); break;
                default:
                    Console.Error.WriteLine("Operacao desconhecida: " + args[1]);
                    return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        private static T Le<T>(string arquivo)
        {
            using (Stream entrada = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(entrada);
        }
    }
}
