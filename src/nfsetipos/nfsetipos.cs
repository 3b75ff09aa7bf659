/*
 * Input types of the integrator, deserialized from the envelope files. None carries XmlType or
 * XmlRoot, so every element is expected in the empty namespace and is named after its field or
 * class; the Beltaro classes are the roots. The shapes follow the ABRASF ones but are flatter and
 * looser. Service-list code and Uf are plain strings, Contato has separate Telefone and Email
 * fields, the lot carries CpfCnpj and InscricaoMunicipal directly, and the Id fields are elements,
 * not attributes.
 */
using System;
using System.Xml.Serialization;

// TIPOS DO INTEGRADOR: O QUE ELE ENTREGA AOS PLUGINS DE CADA SOLUCAO
namespace nfsetipos
{
	/// <summary>
	/// Here the enum only names the element, Cpf or Cnpj, that tcCpfCnpj.Item is read from.
	/// </summary>
	public enum ItemChoiceType { Cpf, Cnpj }

	public class tcCpfCnpj
	{
		[XmlElement("Cpf", typeof(string))]
		[XmlElement("Cnpj", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;
		[XmlIgnore]
		public ItemChoiceType ItemElementName;
	}

	public class tcIdentificacaoPessoaEmpresa
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	public class tcIdentificacaoRps
	{
		public string Numero;
		public string Serie;
		public sbyte Tipo;
	}

	public class tcInfRps
	{
		/// <summary>
		/// A child element here, read in field order as the first element of tcInfRps.
		/// </summary>
		public string Id;
		public tcIdentificacaoRps IdentificacaoRps;
		/// <summary>
		/// With no DataType, this is read as a full xs:dateTime, unlike the date-only field of the
		/// ABRASF type.
		/// </summary>
		public DateTime DataEmissao;
		public sbyte Status;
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

	public class tcDadosServico
	{
		public tcValoresDeclaracaoServico Valores;
		public sbyte IssRetido;
		public sbyte ResponsavelRetencao;
		[XmlIgnore]
		public bool ResponsavelRetencaoSpecified;
		/// <summary>
		/// Any text is accepted here, for example "14.01"; nothing in this class checks it against
		/// a code list.
		/// </summary>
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

	public class tcEndereco
	{
		public string Endereco;
		public string Numero;
		public string Complemento;
		public string Bairro;
		public int CodigoMunicipio;
		/// <summary>
		/// A free string, so any value is read without a check against a list of states.
		/// </summary>
		public string Uf;
		public string Cep;
	}

	public class tcContato
	{
		/// <summary>
		/// Telefone and Email are separate optional elements; either may be absent and stay null.
		/// </summary>
		public string Telefone;
		public string Email;
	}

	public class tcDadosTomador
	{
		public tcIdentificacaoPessoaEmpresa IdentificacaoTomador;
		public string RazaoSocial;
		public tcEndereco Endereco;
		public tcContato Contato;
	}

	public class tcInfDeclaracaoPrestacaoServico
	{
		public tcInfRps Rps;
		public DateTime Competencia;
		public tcDadosServico Servico;
		public tcIdentificacaoPessoaEmpresa Prestador;
		public tcDadosTomador Tomador;
		public sbyte RegimeEspecialTributacao;
		[XmlIgnore]
		public bool RegimeEspecialTributacaoSpecified;
		public sbyte OptanteSimplesNacional;
		public sbyte IncentivoFiscal;
	}

	public class tcDeclaracaoPrestacaoServico
	{
		public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
	}

	public class tcLoteRps
	{
		public string Id;
		public string NumeroLote;
		/// <summary>
		/// The provider appears as two direct children of LoteRps, with no Prestador wrapper.
		/// </summary>
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int QuantidadeRps;
		[XmlArrayItem("Rps")]
		public tcDeclaracaoPrestacaoServico[] ListaRps;
	}

	public class EnviarLoteRpsEnvio
	{
		public tcLoteRps LoteRps;
	}

	// SUBITEM DO SERVICO
	public class tcComplementoServico
	{
		/// <summary>
		/// Each complement carries a full tcDadosServico plus its own unit value and quantity.
		/// </summary>
		public tcDadosServico Servico;
		public decimal ValorUnitario;
		public decimal Quantidade;
	}

	public class BeltaroEnviarLoteRpsEnvio
	{
		public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
		/// <summary>
		/// Read as a ComplementoServicos element holding one ComplementoServico element per entry.
		/// </summary>
		[XmlArrayItem("ComplementoServico")]
		public tcComplementoServico[] ComplementoServicos;
	}

	public class ConsultarLoteRpsEnvio
	{
		public tcIdentificacaoPessoaEmpresa Prestador;
		public string Protocolo;
	}

	public class BeltaroConsultarLoteRpsEnvio
	{
		public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
		public string Ambiente;
		public string Credenciais;
	}

	public class ConsultarNfseRpsEnvio
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public tcIdentificacaoPessoaEmpresa Prestador;
	}

	public class BeltaroConsultarNfseRpsEnvio
	{
		public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
		public string Ambiente;
		public string Credenciais;
	}

	public class tcFaixaNfse
	{
		public string NumeroNfseFinal;
	}

	public class ConsultarNfseFaixaEnvio
	{
		public tcIdentificacaoPessoaEmpresa Prestador;
		public tcFaixaNfse Faixa;
		public int Pagina;
	}

	public class BeltaroConsultarNfseEnvio
	{
		public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
	}

	public class tcIdentificacaoNfse
	{
		public string Numero;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int CodigoMunicipio;
	}

	public class tcInfPedidoCancelamento
	{
		public string Id;
		public tcIdentificacaoNfse IdentificacaoNfse;
		public string CodigoCancelamento;
	}

	public class tcPedidoCancelamento
	{
		public tcInfPedidoCancelamento InfPedidoCancelamento;
	}

	public class CancelarNfseEnvio
	{
		public tcPedidoCancelamento Pedido;
	}

	public class BeltaroCancelarNfseEnvio
	{
		public CancelarNfseEnvio CancelarNfseEnvio;
	}
}
