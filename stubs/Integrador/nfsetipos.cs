// Substituto do integrador: tipos de requisição (leiaute Beltaro, nomes ABRASF) que o integrador
// entrega ao plugin, apenas com os campos que o plugin lê.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public enum ItemChoiceType { Cnpj, Cpf }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(String))]
        [XmlElement("Cpf", typeof(String))]
        [XmlChoiceIdentifier("ItemElementName")]
        public String Item { get; set; }
        [XmlIgnore] public ItemChoiceType ItemElementName { get; set; }
    }

    public class tcIdentificacaoRps
    {
        public String Numero { get; set; }
        public String Serie { get; set; }
        public String Tipo { get; set; }
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        public DateTime DataEmissao { get; set; }
        public tcIdentificacaoRps RpsSubstituido { get; set; }
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj { get; set; }
        public String InscricaoMunicipal { get; set; }
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos { get; set; }
        public decimal ValorDeducoes { get; set; }
        [XmlIgnore] public bool ValorDeducoesSpecified { get; set; }
        public decimal ValorPis { get; set; }
        public decimal ValorCofins { get; set; }
        public decimal ValorInss { get; set; }
        [XmlIgnore] public bool ValorInssSpecified { get; set; }
        public decimal ValorIr { get; set; }
        [XmlIgnore] public bool ValorIrSpecified { get; set; }
        public decimal ValorCsll { get; set; }
        public decimal Aliquota { get; set; }
        public decimal DescontoIncondicionado { get; set; }
        public decimal DescontoCondicionado { get; set; }
        public decimal BasePis { get; set; }
        public decimal AliquotaPis { get; set; }
        public decimal AliquotaCofins { get; set; }
        public String CSTPisCofins { get; set; }
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores { get; set; }
        public sbyte IssRetido { get; set; }
        public String ItemListaServico { get; set; }
        public String CodigoTributacaoMunicipio { get; set; }
        public String CodigoNbs { get; set; }
        public String Discriminacao { get; set; }
        public int CodigoMunicipio { get; set; }
        public sbyte ExigibilidadeISS { get; set; }
        public String NumeroProcesso { get; set; }
        public String tpRetPisCofins { get; set; }
        public String chNFSubstituida { get; set; }
        public String motivoSubst { get; set; }
        public String cMotivo { get; set; }
    }

    public class tcEndereco
    {
        public String Endereco { get; set; }
        public String Numero { get; set; }
        public String Complemento { get; set; }
        public String Bairro { get; set; }
        public int CodigoMunicipio { get; set; }
        public String Uf { get; set; }
        public int CodigoPais { get; set; }
        public String Cep { get; set; }
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj { get; set; }
        public String InscricaoMunicipal { get; set; }
    }

    public class tcContato
    {
        public String Telefone { get; set; }
        public String Email { get; set; }
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador { get; set; }
        public String RazaoSocial { get; set; }
        public tcEndereco Endereco { get; set; }
        public tcContato Contato { get; set; }
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps { get; set; }
        public DateTime Competencia { get; set; }
        public tcDadosServico Servico { get; set; }
        public tcIdentificacaoPrestador Prestador { get; set; }
        public tcDadosTomador Tomador { get; set; }
        public sbyte RegimeEspecialTributacao { get; set; }
        public sbyte OptanteSimplesNacional { get; set; }
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico { get; set; }
    }

    public class tcLoteRps
    {
        public String NumeroLote { get; set; }
        public tcCpfCnpj CpfCnpj { get; set; }
        [XmlArrayItem("Rps")] public tcDeclaracaoPrestacaoServico[] ListaRps { get; set; }
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps { get; set; }
    }

    public class ComplementoServico
    {
        public tcDadosServico Servico { get; set; }
    }

    // Campo complementar de um RPS, lido por Funcoes.FunGenericas.BuscaCampoComplementoRps
    public class ComplementoRps
    {
        public String Numero { get; set; }
        public String Serie { get; set; }
        public String Tipo { get; set; }
        public String Campo { get; set; }
        public String Valor { get; set; }
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public String Ambiente { get; set; }
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio { get; set; }
        public ComplementoServico[] ComplementoServicos { get; set; }
        public ComplementoRps[] ComplementosRps { get; set; }
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador { get; set; }
        public String Protocolo { get; set; }
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio { get; set; }
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        public tcIdentificacaoPrestador Prestador { get; set; }
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio { get; set; }
    }

    public class BeltaroConsultarNfseEnvio { }

    public class tcIdentificacaoNfse
    {
        public int CodigoMunicipio { get; set; }
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse { get; set; }
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento { get; set; }
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido { get; set; }
    }

    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio { get; set; }
    }
}
