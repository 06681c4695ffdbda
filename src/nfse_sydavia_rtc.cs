/*
 * Plain data classes that XmlSerializer maps to the DPS document in the national NFS-e namespace.
 * TCDPS wraps TCInfDPS, which branches into substitution, provider, taker, service and values
 * groups, down to the tax totals. Every leaf is a String, so the code that fills these objects
 * formats numbers, dates and codes, and the serializer writes them exactly as given. XmlSerializer
 * leaves out each property that is null, and that is how optional groups and the alternative
 * identifiers are chosen. Elements are written in the order the properties are declared, so moving
 * a property moves its element in the output.
 */
using System;
using System.Xml.Serialization;

// Leiaute nacional da DPS (http://www.sped.fazenda.gov.br/nfse), apenas os tipos e campos usados pelo plugin.
namespace nfse_sydavia_rtc
{
    /// <summary>
    /// Document root. It has no XmlRoot attribute, so the serializer names the root element after
    /// the class unless the caller passes an override. versao is written as an attribute of that
    /// root element.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCDPS
    {
        public TCInfDPS infDPS { get; set; }
        [XmlAttribute] public String versao { get; set; }
    }

    /// <summary>
    /// Body of the DPS. Id is written as an attribute of this element. ConversaoTests expects Id to
    /// be built as DPS, then the 7-digit municipality code, then 2, then the provider CNPJ, then
    /// the serie padded to 5 digits, then the number padded to 15 digits. For example, serie 7 and
    /// number 123 end the Id with 00007000000000000123.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCInfDPS
    {
        public String tpAmb { get; set; }
        public String dhEmi { get; set; }
        public String verAplic { get; set; }
        public String serie { get; set; }
        public String nDPS { get; set; }
        public String dCompet { get; set; }
        public String tpEmit { get; set; }
        public String cLocEmi { get; set; }
        /// <summary>
        /// A null subst leaves the whole substitution group out of the output.
        /// </summary>
        public TCSubstituicao subst { get; set; }
        public TCInfoPrestador prest { get; set; }
        public TCInfoPessoa toma { get; set; }
        public TCServ serv { get; set; }
        public TCInfoValores valores { get; set; }
        [XmlAttribute] public String Id { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCSubstituicao
    {
        public String chSubstda { get; set; }
        public String cMotivo { get; set; }
        public String xMotivo { get; set; }
    }

    /// <summary>
    /// Every non-null identifier among CNPJ, CPF and CAEPF is written. To send only one, the code
    /// that fills this object must leave the others null.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCInfoPrestador
    {
        public String CNPJ { get; set; }
        public String CPF { get; set; }
        public String CAEPF { get; set; }
        public String IM { get; set; }
        public String xNome { get; set; }
        public TCEndereco end { get; set; }
        public String fone { get; set; }
        public String email { get; set; }
        /// <summary>
        /// ConversaoTests expects opSimpNac 1 for a provider that is not in Simples Nacional, 2 for
        /// a MEI and 3 for an ME/EPP. It expects regEspTrib to take the configured value over the
        /// RPS regime when one is configured; for example, a configured 4 gives 4 even when the RPS
        /// says 1.
        /// </summary>
        public TCRegTrib regTrib { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCRegTrib
    {
        public String opSimpNac { get; set; }
        public String regEspTrib { get; set; }
    }

    /// <summary>
    /// For a taker abroad, the converter fills NIF and leaves CPF null, as ConversaoTests checks
    /// with DE123456789.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCInfoPessoa
    {
        public String CNPJ { get; set; }
        public String CPF { get; set; }
        public String NIF { get; set; }
        public String CAEPF { get; set; }
        public String IM { get; set; }
        public String xNome { get; set; }
        public TCEndereco end { get; set; }
        public String fone { get; set; }
        public String email { get; set; }
    }

    /// <summary>
    /// For a foreign taker (UF EX in the RPS), the converter leaves endNac null and writes the CEP
    /// to endExt.cEndPost and the UF to xEstProvReg.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCEndereco
    {
        public TCEnderNac endNac { get; set; }
        public TCEnderExt endExt { get; set; }
        public String xLgr { get; set; }
        public String nro { get; set; }
        public String xCpl { get; set; }
        public String xBairro { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCEnderNac
    {
        public String cMun { get; set; }
        public String CEP { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCEnderExt
    {
        public String cPais { get; set; }
        public String cEndPost { get; set; }
        public String xCidade { get; set; }
        public String xEstProvReg { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCServ
    {
        public TCLocPrest locPrest { get; set; }
        public TCCServ cServ { get; set; }
        public TCInfoObra obra { get; set; }
        public TCAtvEvento atvEvento { get; set; }
        public TCInfoCompl infoCompl { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCLocPrest
    {
        public String cLocPrestacao { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCCServ
    {
        public String cTribNac { get; set; }
        public String cTribMun { get; set; }
        public String xDescServ { get; set; }
        public String cNBS { get; set; }
    }

    /// <summary>
    /// This class has no members. A non-null instance serializes as an empty obra element, and a
    /// null one omits it.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCInfoObra { }

    /// <summary>
    /// This class has no members either. A non-null instance gives an empty atvEvento element.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCAtvEvento { }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCInfoCompl
    {
        public String xInfComp { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCInfoValores
    {
        public TCVServPrest vServPrest { get; set; }
        public TCVDescCondIncond vDescCondIncond { get; set; }
        public TCInfoDedRed vDedRed { get; set; }
        public TCInfoTributacao trib { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCVServPrest
    {
        public String vReceb { get; set; }
        public String vServ { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCVDescCondIncond
    {
        public String vDescIncond { get; set; }
        public String vDescCond { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCInfoDedRed
    {
        public String vDR { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCInfoTributacao
    {
        public TCTribMunicipal tribMun { get; set; }
        public TCTribFederal tribFed { get; set; }
        public TCTribTotal totTrib { get; set; }
    }

    /// <summary>
    /// pAliq is filled with a decimal point and two places whatever the current culture, so
    /// ConversaoTests expects 2.00 even under pt-BR. pAliq stays null when the taker withholds the
    /// ISS (tpRetISSQN 2) or when the provider is not in Simples Nacional.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCTribMunicipal
    {
        public String tribISSQN { get; set; }
        public String tpRetISSQN { get; set; }
        public String pAliq { get; set; }
    }

    /// <summary>
    /// vRetCSLL is filled with the withheld sum selected by tpRetPisCofins. With PIS 6.50, COFINS
    /// 30.00 and CSLL 10.00, code 4 gives 36.50 (PIS plus COFINS) and code 9 gives 16.50 (CSLL plus
    /// PIS). piscofins is left null when the NaoEnviarGrupoPisCofins option is on and
    /// tpRetPisCofins is 2.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCTribFederal
    {
        public TCTribOutrosPisCofins piscofins { get; set; }
        public String vRetCP { get; set; }
        public String vRetIRRF { get; set; }
        public String vRetCSLL { get; set; }
    }

    /// <summary>
    /// When tpRetPisCofins is 1, the base and the amounts are sent as 0.00. Otherwise the base is
    /// the sum over every service complement. For example, two copies of the example complement
    /// give a base of 2000.00, PIS 13.00 and COFINS 60.00. pAliqPis is then 13.00 / 2000.00 = 0.65
    /// percent.
    /// </summary>
    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCTribOutrosPisCofins
    {
        public String CST { get; set; }
        public String vBCPisCofins { get; set; }
        public String pAliqPis { get; set; }
        public String pAliqCofins { get; set; }
        public String vPis { get; set; }
        public String vCofins { get; set; }
        public String tpRetPisCofins { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCTribTotal
    {
        public TCTribTotalMonet vTotTrib { get; set; }
    }

    [XmlType(Namespace = "http://www.sped.fazenda.gov.br/nfse")]
    public class TCTribTotalMonet
    {
        public String vTotTribFed { get; set; }
        public String vTotTribEst { get; set; }
        public String vTotTribMun { get; set; }
    }
}
