// Stand-in for the integrator's nfsetipos library (the host's common ABRASF types, which cannot
// be had): only the types and members that plugin_imperatriz reads or writes, ready for
// XmlSerializer, since the host reads its requests from XML files and the plug-in's replies too.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        [XmlElement("ComplementoServicos")]
        public tcComplementoServico[] ComplementoServicos;
    }

    public class tcComplementoServico
    {
        public tcDadosServico Servico;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        [XmlAttribute]
        public string Id;
    }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcDadosTomador Tomador;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
        [XmlAttribute]
        public string Id;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public string NumeroProcesso;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoPessoaEmpresa IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoPessoaEmpresa
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPessoaEmpresa Prestador;
        public string Protocolo;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPessoaEmpresa Prestador;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPessoaEmpresa Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        public string Pagina;
    }

    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        [XmlAttribute]
        public string Id;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsResposta
    {
        public sbyte Situacao;
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        public object Item;
    }

    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public class tcNfse
    {
        public tcInfNfse InfNfse;
        [XmlAttribute]
        public string versao;
    }

    public class tcInfNfse
    {
    }

    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    public class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }
}
