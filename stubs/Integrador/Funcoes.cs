// Substituto do integrador: as funções genéricas que ele oferece aos plugins.
using System;
using System.IO;
using System.Security;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Configurações do CNPJ: arquivo complementos_<cnpj>.txt da pasta de trabalho, uma "chave=valor" por linha.
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            string arquivo = "complementos_" + cnpj + ".txt";
            if (!File.Exists(arquivo))
                return "";
            foreach (string linha in File.ReadAllLines(arquivo))
            {
                int igual = linha.IndexOf('=');
                if (igual > 0 && linha.Substring(0, igual).Trim() == chave)
                    return linha.Substring(igual + 1).Trim();
            }
            return "";
        }

        public static string BuscaCampoComplementoRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, string tipo)
        {
            foreach (nfsetipos.ComplementoRps item in envio.ComplementosRps ?? new nfsetipos.ComplementoRps[0])
                if (item.Campo == campo && item.Numero == numero && item.Serie == serie && item.Tipo == tipo)
                    return item.Valor ?? "";
            return "";
        }

        public static string MontaTagNfseXml(string xml) => "<XmlNfse>" + SecurityElement.Escape(xml) + "</XmlNfse>";

        public static string MontaTagChaveNfse(string chave) => "<ChaveNfse>" + chave + "</ChaveNfse>";
    }
}
