/*
 * Checks plugin_uDigital's pure conversions from the common nfsetipos types to the uDigital types.
 * The company flags come from integrador_nfse.xml, which the constructor rewrites. xUnit builds a
 * new instance per test, so the file is fresh each time. The same lot is converted for a company
 * without flags and for one with them, and the differences are asserted. The tests also cover
 * fallbacks for the service item and UF, and how long NFS-e numbers are shortened.
 */
using System;
using nfse_uDigital;
using plugins;
using Xunit;

namespace tests
{
	public class RegrasTests
	{
		private readonly plugin_uDigital plugin = new plugin_uDigital();

		public RegrasTests()
		{
			Apoio.EscreveIntegrador();
		}

		[Fact]
		public void ConverteEnviarLoteRpsEnvio_SegueOsParametrosDaEmpresa()
		{
			// Three RPS for the company without flags. Each gets a different ExigibilidadeISS so
			// the rule for MunicipioIncidencia can be seen per RPS.
			nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Apoio.Lote(Apoio.SEM_PARAMETROS, "1", "2", "3");
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 6;
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 7;
			// With no telephone, the second contact is expected to carry only the email.
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = null;
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[2].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 3;
			// TOMADORES DO EXTERIOR: COM E SEM CODIGO DO PAIS
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = "EX";
			// The lowercase "ex" is expected to give a foreign address too, just like "EX".
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[2].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = "ex";
			lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[2].InfDeclaracaoPrestacaoServico.Servico.CodigoPais = "249";
			tcDeclaracaoPrestacaoServico[] sem = plugin.ConverteEnviarLoteRpsEnvio(lote).LoteRps.ListaRps;
			tcInfDeclaracaoPrestacaoServico primeiro = sem[0].InfDeclaracaoPrestacaoServico;

			Assert.Equal(new DateTime(2026, 12, 10), primeiro.Competencia);
			Assert.False(primeiro.Servico.ResponsavelRetencaoSpecified);
			Assert.Null(primeiro.Servico.Itens);
			Assert.Equal("Tomador de Teste", primeiro.TomadorServico.RazaoSocial);
			Assert.Equal(3170206, primeiro.Servico.MunicipioIncidencia);
			Assert.True(primeiro.Servico.MunicipioIncidenciaSpecified);
			Assert.True(sem[1].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified);
			// Exigibilidade 6 and 7 keep MunicipioIncidencia, while 3 is expected to leave it
			// unset.
			Assert.False(sem[2].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified);
			// The contact becomes a choice: Items and ItemsElementName are parallel arrays, with
			// the telephone first and then the email.
			Assert.Equal(new[] { "3432100000", "tomador@exemplo.com" }, primeiro.TomadorServico.Contato.Items);
			Assert.Equal(new[] { ItemsChoiceType.Telefone, ItemsChoiceType.Email }, primeiro.TomadorServico.Contato.ItemsElementName);
			Assert.Equal(new[] { "tomador@exemplo.com" }, sem[1].InfDeclaracaoPrestacaoServico.TomadorServico.Contato.Items);
			Assert.Equal(new[] { ItemsChoiceType.Email }, sem[1].InfDeclaracaoPrestacaoServico.TomadorServico.Contato.ItemsElementName);
			Assert.Null(Assert.IsType<tcEnderecoExterior>(sem[1].InfDeclaracaoPrestacaoServico.TomadorServico.Item).CodigoPais);
			// The CodigoPais given on Servico is expected to appear on the tomador's foreign
			// address; without it the address's CodigoPais stays null.
			Assert.Equal("249", Assert.IsType<tcEnderecoExterior>(sem[2].InfDeclaracaoPrestacaoServico.TomadorServico.Item).CodigoPais);

			tcDeclaracaoPrestacaoServico[] lista = plugin.ConverteEnviarLoteRpsEnvio(Apoio.Lote(Apoio.COM_PARAMETROS, "1", "2")).LoteRps.ListaRps;
			tcInfDeclaracaoPrestacaoServico com = lista[0].InfDeclaracaoPrestacaoServico;

			// With dataCompetenciaPrimeiroDiaDoMes, the day of the competencia moves to day 1 of
			// the same month.
			Assert.Equal(new DateTime(2026, 12, 1), com.Competencia);
			Assert.True(com.Servico.ResponsavelRetencaoSpecified);
			Assert.Equal(1, com.Servico.ResponsavelRetencao);
			Item subitem = Assert.Single(com.Servico.Itens);
			Assert.Equal("Hora tecnica", subitem.Descricao);
			// The single complemento becomes one Item: 50 × 2 = 100.
			Assert.Equal(100, subitem.ValorUnitario * subitem.Quantidade);
			Assert.Equal(1, subitem.OpcaoItemTributavel);
			// With naoEnviarTomador, no RPS carries a tomador.
			Assert.Null(com.TomadorServico);
			Assert.Equal("2", lista[1].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
			Assert.Null(lista[1].InfDeclaracaoPrestacaoServico.TomadorServico);
		}

		[Fact]
		public void ItemListaServicoEUf()
		{
			// Only the dot is expected to be removed, so "14.01" and "1401" map the same way. An
			// unknown code falls back to Item0101, and an unknown UF to DF.
			Assert.Equal(tsItemListaServico.Item1401, plugin.RetornaItemListaServico("1401"));
			Assert.Equal(tsItemListaServico.Item1401, plugin.RetornaItemListaServico("14.01"));
			Assert.Equal(tsItemListaServico.Item0101, plugin.RetornaItemListaServico("99.99"));
			Assert.Equal(tsUf.SP, plugin.SelecionaUF("sp"));
			Assert.Equal(tsUf.DF, plugin.SelecionaUF("XX"));
		}

		[Fact]
		public void NumeroDaNfse()
		{
			// Both the long form and the zero-padded "00015" are expected to reduce to "15".
			Assert.Equal("15", plugin_uDigital.retornaNumeroNfse("202600000000015"));
			Assert.Equal("15", plugin_uDigital.retornaNumeroNfse("00015"));
			// The company with numeroNotaPrefeitura keeps the full number; the other gets the
			// shortened one.
			Assert.Equal("202600000000015", plugin_uDigital.VerificaNumeroNfseParam(Apoio.COM_PARAMETROS, "202600000000015"));
			Assert.Equal("15", plugin_uDigital.VerificaNumeroNfseParam(Apoio.SEM_PARAMETROS, "202600000000015"));

			nfsetipos.tcIdentificacaoNfse nfse = new nfsetipos.tcIdentificacaoNfse { Numero = "202600000000015", CpfCnpj = Apoio.CpfCnpj(Apoio.SEM_PARAMETROS) };
			nfsetipos.BeltaroCancelarNfseEnvio cancelamento = new nfsetipos.BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new nfsetipos.CancelarNfseEnvio { Pedido = new nfsetipos.tcPedidoCancelamento { InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento { Id = "C1", IdentificacaoNfse = nfse } } } };
			nfse_uDigital.tcInfPedidoCancelamento pedido = plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento;
			Assert.Equal("15", pedido.IdentificacaoNfse.Numero);
			// The pedido Id is rebuilt from the shortened number, replacing "C1".
			Assert.Equal("ID_PEDIDO_CANCELAMENTO_15", pedido.Id);
			nfse.Numero = "15";
			Assert.Equal("15", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
			nfse.Numero = "1234567";
			// Short numbers such as "15" and "1234567" are expected to pass through unchanged.
			Assert.Equal("1234567", plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

			nfsetipos.BeltaroConsultarNfseEnvio consulta = new nfsetipos.BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new nfsetipos.ConsultarNfseFaixaEnvio { Prestador = Apoio.Prestador(Apoio.SEM_PARAMETROS), Faixa = new nfsetipos.tcFaixaNfse { NumeroNfseFinal = "202600000000015" } } };
			// The range query sends only the shortened final number, in Item.
			Assert.Equal("15", plugin.ConverteConsultarNfseEnvio(consulta).Item);
			consulta.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal = "123";
			Assert.Equal("123", plugin.ConverteConsultarNfseEnvio(consulta).Item);
		}
	}
}
