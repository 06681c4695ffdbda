// Substituto do web service NFS-e do município (RecepcionarDps e ConsultarLoteDps por SOAP), para uso local:
// emite NFS-e em memória para as DPS aceitas e responde às consultas de lote enquanto roda.
// Uso: WebService [<prefixo>]   (padrão http://127.0.0.1:9070/)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace WebService
{
    public class Servidor
    {
        private const string NAMESPACE = "http://www.sped.fazenda.gov.br/nfse";

        private class Emitida
        {
            public string Cnpj, NDps, Serie, Xml;
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly List<Emitida> emitidas = new List<Emitida>();
        private readonly Dictionary<string, int> ultimoNumero = new Dictionary<string, int>();
        private readonly Random aleatorio = new Random();

        public Servidor(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
        }

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:9070/";
            new Servidor(prefixo).Inicia();
            Console.WriteLine("Web service NFS-e (substituto) ouvindo em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para() => ouvinte.Close();

        private void Atende()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = ouvinte.GetContext(); }
                catch (Exception) { return; }

                string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string resposta;
                try
                {
                    lock (emitidas)
                        resposta = Responde(corpo);
                }
                catch (Exception ex)
                {
                    resposta = Mensagens("E999", "Falha ao processar a requisição: " + ex.Message);
                }

                byte[] dados = Encoding.UTF8.GetBytes("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>" +
                                                       resposta + "</soapenv:Body></soapenv:Envelope>");
                contexto.Response.ContentType = "text/xml;charset=UTF-8";
                contexto.Response.OutputStream.Write(dados, 0, dados.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(string corpo)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(corpo);
            if (doc.GetElementsByTagName("RecepcionarDpsEnvio", "*").Count > 0)
                return RecepcionaDps(doc);
            if (doc.GetElementsByTagName("ConsultarLoteDpsEnvio", "*").Count > 0)
                return ConsultaLote(doc);
            return Mensagens("E998", "Operação não reconhecida pelo web service.");
        }

        private string RecepcionaDps(XmlDocument doc)
        {
            XmlElement assinatura = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            if (assinatura != null)
            {
                SignedXml verificador = new SignedXml(doc);
                verificador.LoadXml(assinatura);
                if (!verificador.CheckSignature())
                    return Mensagens("E0714", "Assinatura digital da DPS inválida.");
            }

            if (Texto(doc, "cTribNac") == "")
                return Mensagens("E0310", "Código de tributação nacional (cTribNac) não informado.");
            if (Texto(doc, "xDescServ") == "")
                return Mensagens("E0320", "Descrição do serviço (xDescServ) não informada.");
            decimal vServ;
            if (!decimal.TryParse(Texto(doc, "vServ"), NumberStyles.Number, CultureInfo.InvariantCulture, out vServ) || vServ <= 0)
                return Mensagens("E0420", "Valor do serviço (vServ) deve ser maior que zero.");

            XmlNode infDps = doc.GetElementsByTagName("infDPS", "*")[0];
            XmlNode prest = doc.GetElementsByTagName("prest", "*")[0];
            string cnpj = prest.SelectSingleNode("*[local-name()='CNPJ' or local-name()='CPF']").InnerText;
            int numero;
            ultimoNumero.TryGetValue(cnpj, out numero);
            ultimoNumero[cnpj] = ++numero;

            DateTime agora = DateTime.Now;
            string chave = Texto(doc, "cLocEmi").PadLeft(7, '0') + Texto(doc, "tpAmb") + (cnpj.Length == 14 ? "2" : "1") +
                           cnpj.PadLeft(14, '0') + numero.ToString("D13") + agora.ToString("yyMM") + aleatorio.Next(1, 999999999).ToString("D9");
            chave += DigitoVerificador(chave);

            XmlDocument nfse = new XmlDocument();
            nfse.LoadXml("<NFSe versao=\"" + ((XmlElement)infDps.ParentNode).GetAttribute("versao") + "\" xmlns=\"" + NAMESPACE + "\">" +
                         "<infNFSe Id=\"NFS" + chave + "\"><nNFSe>" + numero + "</nNFSe>" +
                         "<dhProc>" + agora.ToString("yyyy-MM-dd'T'HH:mm:sszzz") + "</dhProc>" +
                         "<nDFSe>" + (emitidas.Count + 1) + "</nDFSe></infNFSe></NFSe>");
            nfse.DocumentElement.FirstChild.AppendChild(nfse.ImportNode(infDps.ParentNode, true));

            emitidas.Add(new Emitida { Cnpj = cnpj, NDps = Texto(doc, "nDPS"), Serie = Texto(doc, "serie"), Xml = nfse.DocumentElement.OuterXml });
            return "<RecepcionarDpsResposta xmlns=\"" + NAMESPACE + "\">" + nfse.DocumentElement.OuterXml + "</RecepcionarDpsResposta>";
        }

        // O protocolo é o Numero.Serie.Tipo do RPS, como respondido no envio síncrono.
        private string ConsultaLote(XmlDocument doc)
        {
            string cnpj = Texto(doc, "CNPJ");
            string[] protocolo = Texto(doc, "Protocolo").Split('.');
            Emitida nota = protocolo.Length < 2 ? null : emitidas.Find(e => e.Cnpj == cnpj && e.NDps == protocolo[0] && e.Serie == protocolo[1]);
            if (nota == null)
                return "<ConsultarLoteDpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>3</Situacao>" +
                       Mensagens("E0100", "Nenhuma NFS-e encontrada para o protocolo informado.") + "</ConsultarLoteDpsResposta>";

            return "<ConsultarLoteDpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>4</Situacao>" +
                   "<IdentificacaoDps><nDPS>" + nota.NDps + "</nDPS><serie>" + nota.Serie + "</serie></IdentificacaoDps>" +
                   nota.Xml + "</ConsultarLoteDpsResposta>";
        }

        private static string Mensagens(string codigo, string mensagem)
        {
            return "<ListaMensagens><mensagem><codigo>" + codigo + "</codigo><mensagem>" + mensagem + "</mensagem>" +
                   "<correcao>Corrija a informação e envie novamente.</correcao></mensagem></ListaMensagens>";
        }

        private static string Texto(XmlDocument doc, string nome)
        {
            XmlNodeList nos = doc.GetElementsByTagName(nome, "*");
            return nos.Count > 0 ? nos[0].InnerText.Trim() : "";
        }

        // Módulo 11, pesos de 2 a 9 da direita para a esquerda.
        private static int DigitoVerificador(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
                soma += (numero[i] - '0') * peso;
            int digito = 11 - soma % 11;
            return digito >= 10 ? 0 : digito;
        }
    }
}
