/*
 * Tests the plugin as the integrator loads it, and the operations it answers without calling any
 * web service. One test runs Integrador's Main with the plugin DLL and compares the printed
 * version and URLs. The others call the plugin with an empty URL and no certificate and check the
 * fixed answers.
 */
using System;
using System.IO;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace plugin_sydavia_rtc.Tests
{
    // O início (o integrador carrega o plugin) e as operações que o município não oferece por web service.
    public class OperacoesTests
    {
        private readonly IPluginSolucao plugin = new plugins.plugin_sydavia_rtc();
        private string resposta = "";

        /// <summary>
        /// Empties the CNPJ settings, so EnvioSincrono is off in every test here.
        /// </summary>
        public OperacoesTests() => Exemplo.Configura();

        [Fact]
        public void IntegradorCarregaOPluginEMostraVersaoEUrls()
        {
            StringWriter saida = new StringWriter();
            // Console.Out is swapped to capture Main's output and restored in finally, even if
            // Main throws.
            TextWriter anterior = Console.Out;
            Console.SetOut(saida);
            try { Assert.Equal(0, Integrador.Program.Main(new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_sydavia_rtc.dll") })); }
            finally { Console.SetOut(anterior); }

            // The homologation line ends after the colon because that URL is empty.
            Assert.Equal(new[] { "Versao: 20260730.1",
                                 "URL producao: https://nfe.sgpcloud.net:9070/IssWeb-ejb/IssWebWSNacional/IssWebWSNacionalPortType?wsdl",
                                 "URL homologacao: " },
                         saida.ToString().TrimEnd('\r', '\n').Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void OperacoesSemWebServiceRespondemNaoImplementada()
        {
            // With EnvioSincrono off, EnviarLoteRps is not implemented, unlike the synchronous
            // path tested in EnvioEConsultaTests.
            plugin.BeltaroEnviarLoteRps(Exemplo.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), "", null, ref resposta);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("EnviarLoteRps"), resposta);

            plugin.BeltaroConsultarNfseRps(Exemplo.Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml"), "", null, ref resposta);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfseRps"), resposta);

            plugin.BeltaroConsultarNfse(Exemplo.Le<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml"), "", null, ref resposta);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfse"), resposta);
        }

        /// <summary>
        /// For 3550308 the municipality name comes out empty, leaving two spaces in the message.
        /// </summary>
        [Theory]
        [InlineData(3110608, "O municipio Cambui - MG não disponibiliza cancelamento")]
        [InlineData(3550308, "O municipio  não disponibiliza cancelamento")]
        public void CancelamentoSoPeloPortalDaPrefeitura(int municipio, string mensagem)
        {
            BeltaroCancelarNfseEnvio envio = Exemplo.Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = municipio;
            plugin.BeltaroCancelarNfse(envio, "", null, ref resposta);
            // Every cancellation is refused with code 001, followed by the message.
            Assert.Contains("<Codigo>001</Codigo><Mensagem>" + mensagem, resposta);
        }
    }
}
