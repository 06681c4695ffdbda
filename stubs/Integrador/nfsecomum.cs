// Substituto do integrador: a interface pela qual ele carrega o plugin e as rotinas comuns que
// oferece (log, resposta de operação não implementada, assinatura XML).
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        private static readonly object trava = new object();

        // Acrescenta a linha, com data e hora, ao arquivo integrador.log da pasta de trabalho.
        public static void WriteLine(string linha)
        {
            lock (trava)
                File.AppendAllText("integrador.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + linha + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                   "<Codigo>E999</Codigo><Mensagem>A operação " + operacao + " não está disponível para este município.</Mensagem>" +
                   "<Correcao>Utilize o portal da prefeitura.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }

    public static class AssinadorXml
    {
        // Assina o elemento "tag" (referenciado pelo atributo atributoId) com assinatura envelopada RSA-SHA1 e C14N;
        // a Signature vai para o elemento tagAssinatura ou, quando nulo, para o pai do elemento assinado.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagAssinatura, ref XmlDocument xdoc)
        {
            XmlElement elemento = (XmlElement)xdoc.GetElementsByTagName(tag, "*")[0];
            SignedXml assinatura = new SignedXml(xdoc) { SigningKey = certificado.PrivateKey };
            assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId)) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);

            assinatura.KeyInfo = new KeyInfo();
            assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.ComputeSignature();

            XmlNode destino = tagAssinatura == null ? elemento.ParentNode : xdoc.GetElementsByTagName(tagAssinatura, "*")[0];
            destino.AppendChild(xdoc.ImportNode(assinatura.GetXml(), true));
        }
    }
}
