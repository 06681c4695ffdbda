using System;
using System.IO;
using System.Xml.Serialization;
using Xunit;

// Os testes mudam as configurações do CNPJ e gravam em lotes na mesma pasta de trabalho: um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugin_sydavia_rtc.Tests
{
    // As requisições de exemplo do integrador, lidas como ele as entrega ao plugin.
    internal static class Exemplo
    {
        /// <summary>
        /// This names both the options file and the lot folder.
        /// </summary>
        public const string Cnpj = "11222333000181";

        public static T Le<T>(string arquivo)
        {
            using (Stream entrada = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplo", arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(entrada);
        }

        /// <summary>
        /// This overwrites the file. With no arguments it leaves the file empty, which clears every
        /// option.
        /// </summary>
        public static void Configura(params string[] linhas) => File.WriteAllLines("complementos_" + Cnpj + ".txt", linhas);
    }
}
