/*
 * xUnit tests of ConverteEnviarLoteRpsEnvio. Each test takes the request that Exemplo.Le builds
 * from EnviarLoteRps.xml, changes the first RPS, the service complements or the configuration,
 * then converts and checks fields of the resulting infDPS. xUnit creates a new instance of the
 * class for every case. So the field initialisers and the constructor's Exemplo.Configura() call
 * run again before each case, and a test that calls Configura itself does so after that call.
 */
using System.Globalization;
using nfse_sydavia_rtc;
using nfsetipos;
using Xunit;

namespace plugin_sydavia_rtc.Tests
{
    // Conversão do RPS do integrador para a DPS nacional (ConverteEnviarLoteRpsEnvio).
    public class ConversaoTests
    {
        private readonly plugins.plugin_sydavia_rtc plugin = new plugins.plugin_sydavia_rtc();
        /// <summary>
        /// This request is rebuilt for each case, so changes one test makes to envio never reach
        /// another test.
        /// </summary>
        private readonly BeltaroEnviarLoteRpsEnvio envio = Exemplo.Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");

        public ConversaoTests() => Exemplo.Configura();

        /// <summary>
        /// Shortcut to the declaration of the first RPS in the lot. Tests edit it before calling
        /// Converte.
        /// </summary>
        private tcInfDeclaracaoPrestacaoServico Declaracao => envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

        /// <summary>
        /// Returns only infDPS; these tests do not check the TCDPS wrapper or its versao.
        /// </summary>
        private TCInfDPS Converte() => plugin.ConverteEnviarLoteRpsEnvio(envio).infDPS;

        [Fact]
        public void IdDaDpsTemMunicipioTipoCnpjSerieENumero()
        {
            Declaracao.Rps.IdentificacaoRps.Serie = "7";
            Declaracao.Rps.IdentificacaoRps.Numero = "123";
            // Expected Id: DPS, municipality 3110608, the digit 2, the example CNPJ, serie 7
            // padded to 00007, and number 123 padded to 15 digits.
            Assert.Equal("DPS3110608" + "2" + Exemplo.Cnpj + "00007" + "000000000000123", Converte().Id);
        }

        [Theory]
        [InlineData(2, 0, "", "1", "0")]   // não optante
        [InlineData(1, 5, "", "2", "0")]   // MEI
        [InlineData(1, 6, "", "3", "0")]   // ME/EPP
        [InlineData(1, 3, "", "3", "6")]   // sociedade de profissionais
        [InlineData(1, 1, "4", "3", "4")]  // regime especial da configuração prevalece
        public void RegimeTributario(sbyte optante, sbyte regime, string configurado, string opSimpNac, string regEspTrib)
        {
            // In the first four rows the configured value is empty, so the RPS regime decides
            // regEspTrib.
            Exemplo.Configura("regimeEspecialTributacao=" + configurado);
            Declaracao.OptanteSimplesNacional = optante;
            Declaracao.RegimeEspecialTributacao = regime;
            TCRegTrib regTrib = Converte().prest.regTrib;
            Assert.Equal(opSimpNac, regTrib.opSimpNac);
            Assert.Equal(regEspTrib, regTrib.regEspTrib);
        }

        [Fact]
        public void TomadorEstrangeiroVaiComNifEEnderecoNoExterior()
        {
            // UF EX marks the taker as foreign. The document number is then expected as NIF
            // instead of CPF, and the CEP as the foreign postal code.
            Declaracao.Tomador.Endereco.Uf = "EX";
            Declaracao.Tomador.Endereco.Cep = "10115";
            Declaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item = "DE123456789";
            TCInfoPessoa toma = Converte().toma;
            Assert.Equal("DE123456789", toma.NIF);
            Assert.Null(toma.CPF);
            Assert.Null(toma.end.endNac);
            Assert.Equal("10115", toma.end.endExt.cEndPost);
            Assert.Equal("EX", toma.end.endExt.xEstProvReg);
        }

        [Theory]
        [InlineData(1, 2, "1", "2.00", "")]      // ME/EPP, ISS não retido: informa a alíquota
        [InlineData(1, 2, "1", "2.00", "pt-BR")] // com ponto decimal, qualquer que seja a cultura da máquina
        [InlineData(1, 1, "2", null, "")]        // ISS retido pelo tomador: sem alíquota
        [InlineData(2, 2, "1", null, "")]        // não optante: sem alíquota
        public void RetencaoDoIssEAliquota(sbyte optante, sbyte issRetido, string tpRetISSQN, string pAliq, string cultura)
        {
            Declaracao.OptanteSimplesNacional = optante;
            Declaracao.Servico.IssRetido = issRetido;
            // The culture is set per case and restored in finally, so a failing assertion does not
            // carry pt-BR, with its decimal comma, into later tests. An empty name gives the
            // invariant culture.
            CultureInfo anterior = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(cultura);
            try
            {
                TCTribMunicipal tribMun = Converte().valores.trib.tribMun;
                Assert.Equal(tpRetISSQN, tribMun.tpRetISSQN);
                Assert.Equal(pAliq, tribMun.pAliq);
            }
            finally { CultureInfo.CurrentCulture = anterior; }
        }

        [Theory]
        [InlineData("2", "2000.00", "13.00", "60.00", "0.65")]
        [InlineData("1", "0.00", "0.00", "0.00", "0.00")]  // retido: zerados
        public void PisCofinsSomaOsComplementosEZeraQuandoRetido(string tpRet, string vBC, string vPis, string vCofins, string pAliqPis)
        {
            Declaracao.Servico.tpRetPisCofins = tpRet;
            // Repeating the single complement tests the summing: the expected base of 2000.00
            // means 1000.00 comes from each copy, and PIS 13.00 means 6.50 from each copy.
            envio.ComplementoServicos = new[] { envio.ComplementoServicos[0], envio.ComplementoServicos[0] };
            TCTribOutrosPisCofins piscofins = Converte().valores.trib.tribFed.piscofins;
            Assert.Equal(vBC, piscofins.vBCPisCofins);
            Assert.Equal(vPis, piscofins.vPis);
            Assert.Equal(vCofins, piscofins.vCofins);
            Assert.Equal(pAliqPis, piscofins.pAliqPis);
            Assert.Equal(tpRet, piscofins.tpRetPisCofins);
        }

        [Theory]
        [InlineData("2", false)]
        [InlineData("1", true)]
        public void NaoEnviarGrupoPisCofinsOmiteOGrupoSoSemRetencao(string tpRet, bool enviaGrupo)
        {
            Exemplo.Configura("NaoEnviarGrupoPisCofins=sim");
            Declaracao.Servico.tpRetPisCofins = tpRet;
            // The group must be absent only for tpRetPisCofins 2; with 1 it is still sent even
            // though the option is on.
            Assert.Equal(enviaGrupo, Converte().valores.trib.tribFed.piscofins != null);
        }

        // Exemplo: PIS 6,50, COFINS 30,00, CSLL 10,00.
        [Theory]
        [InlineData("0", "0.00")]
        [InlineData("1", "46.50")]  // PIS + COFINS + CSLL
        [InlineData("4", "36.50")]  // PIS + COFINS
        [InlineData("5", "6.50")]   // PIS
        [InlineData("6", "30.00")]  // COFINS
        [InlineData("7", "40.00")]  // CSLL + COFINS
        [InlineData("8", "10.00")]  // CSLL
        [InlineData("9", "16.50")]  // CSLL + PIS
        public void RetencaoFederalPorTpRetPisCofins(string tpRet, string vRetCSLL)
        {
            // Code 0 withholds nothing, so the expected value is 0.00. Code 7, for example, adds
            // CSLL 10.00 and COFINS 30.00 to give 40.00.
            Declaracao.Servico.tpRetPisCofins = tpRet;
            Assert.Equal(vRetCSLL, Converte().valores.trib.tribFed.vRetCSLL);
        }
    }
}
