/*
 * Maps the city's request and answer documents onto classes for XmlSerializer with no namespace
 * given, so their elements are written and read unqualified. Public fields become child elements
 * in declaration order, and fields marked XmlAttribute become lowercase id attributes that a
 * signature reference can point at. Each XxxSpecified flag decides whether Xxx is written and
 * records whether it was read. Request classes nest down to the leaf types below, while answer
 * classes hold one of several possible elements in an object field whose runtime type tells which
 * element arrived.
 */
using System;
using System.Xml.Serialization;

// The city's layout, without an XML namespace, as described by nfse_manaus.xsd.
namespace nfse_manaus
{
    public enum ItemChoiceType { Cnpj, Cpf }

    public enum ItemsChoiceType3 { NumeroLote, DataRecebimento, Protocolo, ListaMensagemRetorno }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        /// <summary>
        /// Serialized as the attribute id in lowercase, unlike the Id of the standard model, so any
        /// lookup by attribute name has to use this spelling.
        /// </summary>
        [XmlAttribute] public string id;
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Written as given. Nothing here ties it to ListaRps.Length, so both have to be filled to
        /// agree.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Written as a ListaRps element wrapping one Rps element per entry; a null array writes no
        /// ListaRps at all.
        /// </summary>
        [XmlArrayItem("Rps")] public tcRps[] ListaRps;
    }

    public class tcRps
    {
        public tcInfRps InfRps;
    }

    public class tcInfRps
    {
        [XmlAttribute] public string id;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public sbyte NaturezaOperacao;
        [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        /// <summary>
        /// With CodigoCnaeSpecified false the CodigoCnae element is left out even when the number
        /// is set; with it true, a 0 is written as 0.
        /// </summary>
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcValores
    {
        /// <summary>
        /// ValorServicos and IssRetido have no Specified flag, so they are always written, as 0
        /// when never set. Every other amount in this class is written only when its flag is true.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        /// <summary>
        /// IssRetido sits inside Valores in this layout, while the standard model keeps it in
        /// tcDadosServico.
        /// </summary>
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore] public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [XmlIgnore] public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore] public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// The choice names the element: with ItemElementName set to Cnpj, the number in Item is
        /// written as a Cnpj element, and with Cpf as a Cpf element. An unset ItemElementName is
        /// Cnpj, the enum's first value.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore] public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// Cep is an int here but a string in the standard model, so converting drops leading
        /// zeros: "04567000" becomes 4567000.
        /// </summary>
        public int Cep;
        [XmlIgnore] public bool CepSpecified;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName run in parallel: entry i of the names says which element
        /// entry i of Items came from. An answer holding NumeroLote, DataRecebimento and Protocolo
        /// gives three items, the second a DateTime and the others strings.
        /// </summary>
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore] public ItemsChoiceType3[] ItemsElementName;
    }

    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")] public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Item holds a ConsultarLoteRpsRespostaListaNfse or a ListaMensagemRetorno, whichever
        /// element arrived; with neither present it stays null.
        /// </summary>
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")] public tcCompNfse[] CompNfse;
    }

    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    public class tcInfNfse
    {
        [XmlAttribute] public string id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string NumeroNfse;
    }

    public class ConsultarNfseResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarNfseRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class ConsultarNfseRespostaListaNfse
    {
        [XmlElement("CompNfse")] public tcCompNfse[] CompNfse;
    }

    /// <summary>
    /// Same shape as ConsultarLoteRpsEnvio: the provider plus the protocol of the lote.
    /// </summary>
    public class ConsultarSituacaoLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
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
        [XmlAttribute] public string id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// A free string here, against an sbyte with a Specified flag in the standard model.
        /// </summary>
        public string CodigoCancelamento;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    public class CancelarNfseResposta
    {
        /// <summary>
        /// Item holds either a tcCancelamentoNfse read from the Cancelamento element or a
        /// ListaMensagemRetorno.
        /// </summary>
        [XmlElement("Cancelamento", typeof(tcCancelamentoNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        /// <summary>
        /// Named DataHoraCancelamento here and DataHora in the standard model.
        /// </summary>
        public DateTime DataHoraCancelamento;
    }
}
