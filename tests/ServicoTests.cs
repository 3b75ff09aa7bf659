/*
 * Runs each plugin operation through IPluginSolucao against ServicoNfse over HTTP on loopback.
 * Each test gets a new instance, which means a new service on a new port and a rewritten
 * integrador_nfse.xml. For that reason every test first sends its own lot and expects protocols
 * and NFS-e numbers to start at 1. The helpers build the common-type envelopes for the company
 * without flags and return the XML the plugin places in resposta.
 */
using System;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

namespace tests
{
	// CADA TRABALHO DO PLUGIN CONTRA O STAND-IN DO WEB SERVICE
	public class ServicoTests
	{
		private readonly IPluginSolucao plugin = new plugin_uDigital();
		/// <summary>
		/// Field initializers run before the constructor body, so the service starts before the
		/// integrador file is written.
		/// </summary>
		private readonly string url = Apoio.IniciaServico();

		public ServicoTests()
		{
			Apoio.EscreveIntegrador();
		}

		private string EnviaLote(params string[] numeros)
		{
			string resposta = "";
			plugin.BeltaroEnviarLoteRpsSincrono(Apoio.Lote(Apoio.SEM_PARAMETROS, numeros), url, Apoio.Certificado, 1, 0, ref resposta);
			return resposta;
		}

		private string ConsultaRps(string numero)
		{
			string resposta = "";
			BeltaroConsultarNfseRpsEnvio envio = new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 }, Prestador = Apoio.Prestador(Apoio.SEM_PARAMETROS) } };
			// The queries pass no certificate; only sending and cancelling pass one.
			plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
			return resposta;
		}

		private string ConsultaLote(string protocolo)
		{
			string resposta = "";
			BeltaroConsultarLoteRpsEnvio envio = new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Apoio.Prestador(Apoio.SEM_PARAMETROS), Protocolo = protocolo } };
			plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
			return resposta;
		}

		private string Cancela(string numero)
		{
			string resposta = "";
			tcIdentificacaoNfse nfse = new tcIdentificacaoNfse { Numero = numero, CpfCnpj = Apoio.CpfCnpj(Apoio.SEM_PARAMETROS), InscricaoMunicipal = "12345", CodigoMunicipio = 3170206 };
			BeltaroCancelarNfseEnvio envio = new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new CancelarNfseEnvio { Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { Id = "C1", IdentificacaoNfse = nfse, CodigoCancelamento = "2" } } } };
			plugin.BeltaroCancelarNfse(envio, url, Apoio.Certificado, ref resposta);
			return resposta;
		}

		[Fact]
		public void VersaoERetornaURLs()
		{
			string versao = "", producao = "", homologacao = "";
			plugin.Versao(ref versao);
			plugin.RetornaURLs(ref producao, ref homologacao);

			Assert.Equal("3", versao);
			Assert.EndsWith("/tb/services/nfseSOAP?wsdl", producao);
			Assert.EndsWith("/tbhomolog/services/nfseSOAP?wsdl", homologacao);
		}

		[Fact]
		public void EnviarLoteRpsSincrono()
		{
			Assert.Contains("<Protocolo>1</Protocolo>", EnviaLote("1", "2"));
			// Sending an RPS number that was already sent is expected to return error E10, not a
			// protocol.
			Assert.Contains("<MensagemRetorno><Codigo>E10</Codigo>", EnviaLote("2"));

			BeltaroEnviarLoteRpsEnvio semDiscriminacao = Apoio.Lote(Apoio.SEM_PARAMETROS, "3");
			semDiscriminacao.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = "";
			string resposta = "";
			// An empty Discriminacao must throw before anything reaches the service. The query for
			// RPS 3 then returns only a message list, showing that nothing was stored.
			Exception erro = Assert.Throws<Exception>(() => plugin.BeltaroEnviarLoteRpsSincrono(semDiscriminacao, url, Apoio.Certificado, 1, 0, ref resposta));
			Assert.Contains("Discriminacao", erro.Message);
			Assert.Contains("<ListaMensagemRetorno>", ConsultaRps("3"));
		}

		[Fact]
		public void ConsultarLoteRps()
		{
			EnviaLote("7", "8");

			// The first lot on a fresh service gets protocol 1, and RPS 7 gets NFS-e 1.
			string resposta = ConsultaLote("1");
			Assert.Contains("<Situacao>4</Situacao>", resposta);
			Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
			Assert.Contains("<IdentificacaoRps><Numero>7</Numero><Serie>A</Serie>", resposta);
			Assert.Contains("<OptanteSimplesNacional>2</OptanteSimplesNacional>", resposta);

			resposta = ConsultaLote("99");
			Assert.Contains("<Situacao>3</Situacao>", resposta);
			Assert.Contains("<Mensagem>Protocolo não encontrado para o prestador</Mensagem>", resposta);
		}

		[Fact]
		public void ConsultarNfseRps()
		{
			EnviaLote("5", "6");

			// RPS 6 is the second of the lot, so its NFS-e is number 2.
			string resposta = ConsultaRps("6");
			Assert.Contains("<InfNfse><Numero>2</Numero>", resposta);
			Assert.Contains("<IdentificacaoRps><Numero>6</Numero><Serie>A</Serie>", resposta);
			Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E4</Codigo>", ConsultaRps("9"));
		}

		[Fact]
		public void ConsultarNfse()
		{
			EnviaLote("5", "6");

			string resposta = "";
			// The long final number should arrive shortened and find NFS-e 2.
			BeltaroConsultarNfseEnvio envio = new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio { Prestador = Apoio.Prestador(Apoio.SEM_PARAMETROS), Faixa = new tcFaixaNfse { NumeroNfseFinal = "202600000000002" }, Pagina = 1 } };
			plugin.BeltaroConsultarNfse(envio, url, null, ref resposta);

			Assert.Contains("<InfNfse><Numero>2</Numero>", resposta);
			Assert.Contains("<IdentificacaoRps><Numero>6</Numero><Serie>A</Serie>", resposta);
		}

		[Fact]
		public void CancelarNfse()
		{
			EnviaLote("5");

			Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.04\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero>", Cancela("202600000000001"));
			// Cancelling the same note again is expected to fail with E79.
			Assert.Contains("<Codigo>E79</Codigo><Mensagem>NFS-e não encontrada ou já cancelada</Mensagem>", Cancela("202600000000001"));
		}
	}
}
