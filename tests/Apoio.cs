/*
 * Shared fixtures for the tests. It builds a self-signed test certificate, writes a two-company
 * integrador_nfse.xml, and starts ServicoNfse on a free loopback port, returning its base URL. It
 * also builds the common-type lots that the plugin tests convert or send. Lote fills every RPS
 * through Rps, and both use CpfCnpj and Prestador, so a change to these builders affects every
 * test class.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;
using stubs;
using Xunit;

// OS TESTES GRAVAM integrador_nfse.xml E O LOG NO MESMO DIRETORIO: UM DE CADA VEZ
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
	public static class Apoio
	{
		// EMPRESA COM TODOS OS PARAMETROS LIGADOS E EMPRESA SEM PARAMETROS
		public const string COM_PARAMETROS = "11111111000111";
		public const string SEM_PARAMETROS = "22222222000122";

		/// <summary>
		/// Created once, the first time Apoio is touched. The same instance signs in the plugin
		/// calls and verifies in AssinadorTests.
		/// </summary>
		public static readonly X509Certificate2 Certificado = CriaCertificado();

		private static X509Certificate2 CriaCertificado()
		{
			using RSA chave = RSA.Create(2048);
			// A 2048-bit RSA key with SHA-256 and PKCS#1 v1.5 padding gives an RSA-SHA256
			// signature.
			CertificateRequest pedido = new CertificateRequest("CN=Empresa de Teste", chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// The certificate is valid from one day before to one day after Apoio is first used,
			// so checks made during the run fall inside that window.
			return pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
		}

		public static void EscreveIntegrador()
		{
			// The file is written to the current directory and overwritten on every call. The
			// COM_PARAMETROS entry mixes "sim", "SIM" and "s" in its flags. The SEM_PARAMETROS
			// entry sets only Timeout.
			File.WriteAllText("integrador_nfse.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><empresas>" +
				"<empresa><cnpj>" + COM_PARAMETROS + "</cnpj><naoEnviarTomador>sim</naoEnviarTomador><dataCompetenciaPrimeiroDiaDoMes>SIM</dataCompetenciaPrimeiroDiaDoMes>" +
				"<enviaResponsavelRetencao>sim</enviaResponsavelRetencao><EnviarSubitens>sim</EnviarSubitens><numeroNotaPrefeitura>s</numeroNotaPrefeitura></empresa>" +
				"<empresa><cnpj>" + SEM_PARAMETROS + "</cnpj><Timeout>120</Timeout></empresa></empresas>");
		}

		// STAND-IN DO WEB SERVICE NUMA PORTA LIVRE DE LOOPBACK
		public static string IniciaServico()
		{
			// Port 0 makes the OS assign a free loopback port.
			TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
			livre.Start();
			int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
			// The listener is stopped only after its port has been read, which frees the port for
			// ServicoNfse to bind.
			livre.Stop();
			new ServicoNfse().Inicia(porta);
			// The trailing slash is part of the base URL that every plugin call in ServicoTests
			// receives.
			return "http://127.0.0.1:" + porta + "/";
		}

		public static tcCpfCnpj CpfCnpj(string cnpj)
		{
			return new tcCpfCnpj { Item = cnpj, ItemElementName = ItemChoiceType.Cnpj };
		}

		public static tcIdentificacaoPessoaEmpresa Prestador(string cnpj)
		{
			// This inscricao municipal is the same one that Lote and the cancellation in
			// ServicoTests use.
			return new tcIdentificacaoPessoaEmpresa { CpfCnpj = CpfCnpj(cnpj), InscricaoMunicipal = "12345" };
		}

		// LOTE COMO O INTEGRADOR ENTREGA: UM RPS (SERIE A) POR NUMERO
		public static BeltaroEnviarLoteRpsEnvio Lote(string cnpj, params string[] numeros)
		{
			// QuantidadeRps follows numeros.Length, so an empty call gives 0 and an empty
			// ListaRps. The single complemento gives 50 × 2 = 100, the same total as each RPS's
			// ValorServicos.
			return new BeltaroEnviarLoteRpsEnvio
			{
				EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = new tcLoteRps { Id = "Lote1", NumeroLote = "1", CpfCnpj = CpfCnpj(cnpj), InscricaoMunicipal = "12345", QuantidadeRps = numeros.Length, ListaRps = numeros.Select(numero => Rps(cnpj, numero)).ToArray() } },
				ComplementoServicos = new[] { new tcComplementoServico { Servico = new tcDadosServico { Discriminacao = "Hora tecnica" }, ValorUnitario = 50, Quantidade = 2 } }
			};
		}

		private static tcDeclaracaoPrestacaoServico Rps(string cnpj, string numero)
		{
			// Every RPS shares the same emission and competencia day and differs only in Numero
			// and in the Discriminacao that ends with it. The tomador has a CPF and a lowercase Uf
			// that RegrasTests overrides.
			return new tcDeclaracaoPrestacaoServico
			{
				InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico
				{
					Rps = new tcInfRps { IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 }, DataEmissao = new DateTime(2026, 12, 10), Status = 1 },
					Competencia = new DateTime(2026, 12, 10),
					Servico = new tcDadosServico { Valores = new tcValoresDeclaracaoServico { ValorServicos = 100 }, IssRetido = 1, ItemListaServico = "0107", Discriminacao = "Suporte tecnico " + numero, CodigoMunicipio = 3170206, ExigibilidadeISS = 1 },
					Prestador = Prestador(cnpj),
					Tomador = new tcDadosTomador
					{
						IdentificacaoTomador = new tcIdentificacaoPessoaEmpresa { CpfCnpj = new tcCpfCnpj { Item = "12345678909", ItemElementName = ItemChoiceType.Cpf } },
						RazaoSocial = "Tomador de Teste",
						Endereco = new tcEndereco { Endereco = "Rua A", Numero = "10", Bairro = "Centro", CodigoMunicipio = 3170206, Uf = "mg", Cep = "38400000" },
						Contato = new tcContato { Telefone = "3432100000", Email = "tomador@exemplo.com" }
					},
					OptanteSimplesNacional = 2,
					IncentivoFiscal = 2
				}
			};
		}
	}
}
