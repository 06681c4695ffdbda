/*
 * Tests the plugin's synchronous sending and its lot and RPS queries against a local web service
 * that stands in for the real one. WebServiceLocal starts that service once on a free loopback
 * port and stops it after the last test in the class. Each test loads the sample requests, may
 * rewrite the CNPJ settings file, calls the plugin with the service URL, and reads the XML answer
 * and the files saved under lotes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace plugin_sydavia_rtc.Tests
{
    /// <summary>
    /// xUnit shares one instance of this fixture across every test in EnvioEConsultaTests.
    /// </summary>
    public class WebServiceLocal : IDisposable
    {
        public readonly string Url;
        private readonly WebService.Servidor servidor;

        public WebServiceLocal()
        {
            // Port 0 lets the operating system pick a free port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
            // The listener is stopped only to free that port, so that Servidor can bind it at the
            // same URL.
            livre.Stop();
            servidor = new WebService.Servidor(Url);
            servidor.Inicia();
            // Removes lotes files left by earlier runs, so a query for an RPS that was never sent
            // finds no saved file.
            foreach (string arquivo in Directory.GetFiles(".", "lotes*"))
                File.Delete(arquivo);
        }

        public void Dispose() => servidor.Para();
    }

    // Envio síncrono e consultas, com o plugin chamado como o integrador o chama e o web service substituto no ar.
    public class EnvioEConsultaTests : IClassFixture<WebServiceLocal>
    {
        /// <summary>
        /// xUnit builds a new test class for each test, so the plugin, the sample request and
        /// resposta start fresh and changes made through Declaracao do not carry over.
        /// </summary>
        private readonly IPluginSolucao plugin = new plugins.plugin_sydavia_rtc();
        private readonly BeltaroEnviarLoteRpsEnvio envio = Exemplo.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
        private readonly X509Certificate2 certificado =
            new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplo", "certificado-teste.pfx"), "1234");
        private readonly string url;
        private string resposta = "";

        public EnvioEConsultaTests(WebServiceLocal webService)
        {
            url = webService.Url;
            // With no lines, the settings file is emptied, so a test only gets EnvioSincrono or
            // other options if it writes them itself.
            Exemplo.Configura();
        }

        private tcInfDeclaracaoPrestacaoServico Declaracao => envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

        private static string Lote(string nome) => "lotes\\" + Exemplo.Cnpj + "\\" + nome;

        /// <summary>
        /// The "*" namespace matches the tag in any namespace, and only the first match is read; a
        /// missing tag throws.
        /// </summary>
        private static string Texto(string xml, string tag) => Xml(xml).GetElementsByTagName(tag, "*")[0].InnerText;

        private static XmlDocument Xml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Loads the sample query, sets the protocol and returns whatever the plugin writes into
        /// retorno.
        /// </summary>
        private string ConsultaLote(string protocolo)
        {
            BeltaroConsultarLoteRpsEnvio consulta = Exemplo.Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string retorno = "";
            plugin.BeltaroConsultarLoteRps(consulta, url, certificado, ref retorno);
            return retorno;
        }

        private string ConsultaNfseRps(string numero)
        {
            BeltaroConsultarNfseRpsEnvio consulta = Exemplo.Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
            consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
            string retorno = "";
            plugin.BeltaroConsultarNfseRps(consulta, url, certificado, ref retorno);
            return retorno;
        }

        /// <summary>
        /// The first case keeps the defaults and expects version 1.00 and a signature; the second
        /// sets VersaoDPS=1.01 and naoassinarxmlenvio=sim and expects 1.01 and no signature.
        /// </summary>
        [Theory]
        [InlineData("100", "", "", "1.00", true)]
        [InlineData("101", "1.01", "sim", "1.01", false)]
        public void EnvioSincronoEmiteSalvaELeNasConsultasSincronas(string numero, string versaoDps, string naoAssinar, string versao, bool assinado)
        {
            Exemplo.Configura("EnvioSincrono=sim", "VersaoDPS=" + versaoDps, "naoassinarxmlenvio=" + naoAssinar);
            Declaracao.Rps.IdentificacaoRps.Numero = numero;

            plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);

            // The protocol is the RPS number plus ".1.1", for example "100.1.1", and the saved
            // file takes that name.
            Assert.Equal(numero + ".1.1", Texto(resposta, "Protocolo"));
            string salvo = File.ReadAllText(Lote(numero + ".1.1.xml"));
            string nNFSe = Texto(salvo, "nNFSe");
            // The Id attribute with its first three characters dropped must come back as ChaveNfse
            // in the lot query and as CodigoVerificacao in the RPS query.
            string chave = Xml(salvo).GetElementsByTagName("infNFSe", "*")[0].Attributes["Id"].Value.Substring(3);
            Assert.True(File.Exists(Lote(nNFSe + ".xml")));
            Assert.Equal(versao, Xml(salvo).GetElementsByTagName("NFSe", "*")[0].Attributes["versao"].Value);
            Assert.Equal(assinado, salvo.Contains("<Signature"));

            string lote = ConsultaLote(numero + ".1.1");
            Assert.Equal("4", Texto(lote, "Situacao"));
            Assert.Equal(nNFSe, Texto(lote, "Numero"));
            Assert.Equal(chave, Texto(lote, "ChaveNfse"));
            // The lot query must return the saved NFS-e XML unchanged apart from surrounding
            // whitespace.
            Assert.Equal(salvo.Trim(), Texto(lote, "XmlNfse").Trim());

            string porRps = ConsultaNfseRps(numero);
            Assert.Equal(nNFSe, Texto(porRps, "Numero"));
            Assert.Equal(chave, Texto(porRps, "CodigoVerificacao"));
        }

        [Fact]
        public void EnvioRecusadoTrazOsCodigosDoWebService()
        {
            // A zero service value makes the web service refuse with E0420, and a refusal carries
            // no protocol.
            Declaracao.Servico.Valores.ValorServicos = 0;
            plugin.BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 1, ref resposta);
            Assert.Equal("E0420", Texto(resposta, "Codigo"));
            Assert.DoesNotContain("Protocolo", resposta);
        }

        [Fact]
        public void EnvioSemTpRetPisCofinsNaoTransmite()
        {
            Declaracao.Servico.tpRetPisCofins = "";
            // Port 1 has no listener, so getting the exact tpRetPisCofins error shows the plugin
            // stops before it sends anything.
            plugin.BeltaroEnviarLoteRpsSincrono(envio, "http://127.0.0.1:1/", certificado, 1, 1, ref resposta);
            Assert.Equal(plugins.plugin_sydavia_rtc.RetornoErrotpRetPisCofins(), resposta);
        }

        [Fact]
        public void ConsultasSincronasSemLoteSalvoRespondemE99()
        {
            // RPS 404 is never sent, so no lot is saved and both queries answer E99.
            Exemplo.Configura("EnvioSincrono=sim");
            string lote = ConsultaLote("404.1.1");
            Assert.Equal("3", Texto(lote, "Situacao"));
            Assert.Equal("E99", Texto(lote, "Codigo"));
            Assert.Equal("E99", Texto(ConsultaNfseRps("404"), "Codigo"));
        }

        [Fact]
        public void ConsultaDoLoteNoWebService()
        {
            // No EnvioSincrono here, so the lot query below goes to the web service.
            Declaracao.Rps.IdentificacaoRps.Numero = "200";
            plugin.BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 1, ref resposta);
            string nNFSe = Texto(File.ReadAllText(Lote("200.1.1.xml")), "nNFSe");

            string lote = ConsultaLote("200.1.1");
            Assert.Equal("4", Texto(lote, "Situacao"));
            Assert.Equal(nNFSe, Texto(lote, "Numero"));
            Assert.Equal("200", Xml(lote).GetElementsByTagName("IdentificacaoRps", "*")[0].FirstChild.InnerText);
            // A file named by the CNPJ and RPS number holds the NFS-e number.
            Assert.Equal(nNFSe, File.ReadAllText(Lote("\\" + Exemplo.Cnpj + ".200.1")).Trim());

            string desconhecido = ConsultaLote("201.1.1");
            Assert.Equal("3", Texto(desconhecido, "Situacao"));
            // The web service answers E0100 for a protocol it never issued.
            Assert.Equal("E0100", Texto(desconhecido, "Codigo"));

            string foraDoAr = "";
            // An unreachable service gives E99 rather than an exception.
            plugin.BeltaroConsultarLoteRps(Exemplo.Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"), "http://127.0.0.1:1/", certificado, ref foraDoAr);
            Assert.Equal("E99", Texto(foraDoAr, "Codigo"));
        }
    }
}
