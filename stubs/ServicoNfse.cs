// STAND-IN DO WEB SERVICE DE NFS-e DA PREFEITURA (ABRASF 2.04), NAO O SERVICO REAL:
// ATENDE AS CINCO OPERACOES QUE O plugin_uDigital CHAMA E GUARDA EM MEMORIA AS NFS-e QUE EMITE.
// NAO CONFERE ASSINATURAS.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace stubs
{
	public class ServicoNfse
	{
		private static readonly XNamespace NS = "http://www.abrasf.org.br/nfse.xsd";
		private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

		private class Nfse
		{
			public string Cnpj, Numero, CodigoVerificacao, DataEmissao, Protocolo;
			public XElement Declaracao;
			public bool Cancelada;
		}

		private readonly HttpListener listener = new HttpListener();
		private readonly List<Nfse> notas = new List<Nfse>();
		private int lotes;

		public static void Main(string[] args)
		{
			new ServicoNfse().Inicia(int.Parse(args[0]));
			Console.WriteLine("Stand-in do web service de NFS-e em http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		// ESCUTA NO ENDERECO DE LOOPBACK E ATENDE EM SEGUNDO PLANO
		public void Inicia(int porta)
		{
			listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
			listener.Start();
			new Thread(Atende) { IsBackground = true }.Start();
		}

		private void Atende()
		{
			while (true)
			{
				HttpListenerContext contexto = listener.GetContext();
				string texto;
				try
				{
					XElement corpo = XDocument.Load(contexto.Request.InputStream).Root.Element(SOAP + "Body").Elements().First();
					string operacao = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
					if (operacao == "")
						operacao = corpo.Name.LocalName.Replace("Request", "");

					XElement pedido = XElement.Parse(corpo.Element("nfseDadosMsg").Value.Trim('\uFEFF'));
					XElement resposta = Responde(operacao, pedido);
					Console.WriteLine(operacao + ": " + resposta.Name.LocalName);

					texto = new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP),
						new XElement(SOAP + "Body",
							new XElement(corpo.Name.Namespace + (operacao + "Response"),
								new XElement("outputXML", resposta.ToString(SaveOptions.DisableFormatting))))).ToString(SaveOptions.DisableFormatting);
				}
				catch (Exception ex)
				{
					contexto.Response.StatusCode = 500;
					texto = ex.Message;
				}
				byte[] bytes = Encoding.UTF8.GetBytes(texto);
				contexto.Response.ContentType = "text/xml; charset=utf-8";
				contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
				contexto.Response.Close();
			}
		}

		private XElement Responde(string operacao, XElement pedido)
		{
			string cnpj = pedido.Descendants(NS + "CpfCnpj").First().Value;
			List<Nfse> daEmpresa = notas.Where(n => n.Cnpj == cnpj).ToList();

			switch (operacao)
			{
				case "RecepcionarLoteRpsSincrono":
					return RecebeLote(cnpj, pedido, daEmpresa);
				case "ConsultarLoteRps":
					return Resposta("ConsultarLoteRpsResposta", "ListaNfse", daEmpresa.Where(n => n.Protocolo == pedido.Element(NS + "Protocolo").Value), "Protocolo não encontrado para o prestador");
				case "ConsultarNfsePorRps":
					return Resposta("ConsultarNfseRpsResposta", null, daEmpresa.Where(n => ChaveRps(n.Declaracao) == ChaveRps(pedido)), "RPS não encontrado para o prestador");
				case "ConsultarNfseServicoPrestado":
					return Resposta("ConsultarNfseServicoPrestadoResposta", "ListaNfse", daEmpresa.Where(n => n.Numero == pedido.Element(NS + "NumeroNfse").Value), "NFS-e não encontrada para o prestador");
				case "CancelarNfse":
					XElement inf = pedido.Element(NS + "Pedido").Element(NS + "InfPedidoCancelamento");
					Nfse nota = daEmpresa.FirstOrDefault(n => !n.Cancelada && n.Numero == inf.Element(NS + "IdentificacaoNfse").Element(NS + "Numero").Value);
					if (nota == null)
						return Mensagem("CancelarNfseResposta", "E79", "NFS-e não encontrada ou já cancelada");

					nota.Cancelada = true;
					return new XElement(NS + "CancelarNfseResposta",
						new XElement(NS + "RetCancelamento",
							new XElement(NS + "NfseCancelamento",
								new XElement(NS + "Confirmacao",
									new XElement(NS + "Pedido", inf),
									new XElement(NS + "DataHora", Agora())))));
				default:
					return Mensagem(operacao + "Resposta", "E999", "Operação não atendida: " + operacao);
			}
		}

		// CADA RPS DO LOTE GANHA UMA NFS-e; UM RPS JA EMITIDO RECUSA O LOTE INTEIRO
		private XElement RecebeLote(string cnpj, XElement pedido, List<Nfse> daEmpresa)
		{
			List<XElement> declaracoes = pedido.Descendants(NS + "InfDeclaracaoPrestacaoServico").ToList();

			if (declaracoes.Any(d => daEmpresa.Any(n => ChaveRps(n.Declaracao) == ChaveRps(d))))
				return Mensagem("EnviarLoteRpsSincronoResposta", "E10", "RPS já informado");

			string protocolo = (++lotes).ToString();
			foreach (XElement declaracao in declaracoes)
			{
				string numero = (notas.Count + 1).ToString();
				notas.Add(new Nfse
				{
					Cnpj = cnpj,
					Numero = numero,
					CodigoVerificacao = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cnpj + numero))).Substring(0, 8),
					DataEmissao = Agora(),
					Protocolo = protocolo,
					Declaracao = declaracao
				});
			}

			return new XElement(NS + "EnviarLoteRpsSincronoResposta",
				new XElement(NS + "NumeroLote", pedido.Descendants(NS + "NumeroLote").First().Value),
				new XElement(NS + "DataRecebimento", Agora()),
				new XElement(NS + "Protocolo", protocolo));
		}

		private static string ChaveRps(XElement elemento)
		{
			return string.Join("|", elemento.Descendants(NS + "IdentificacaoRps").First().Elements().Select(e => e.Value));
		}

		private static string Agora()
		{
			return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
		}

		// OptanteSimplesNacional NA RESPOSTA: 1 QUANDO O RPS VEIO COM 1, SENAO 0
		private static XElement Resposta(string raiz, string lista, IEnumerable<Nfse> encontradas, string naoEncontrada)
		{
			List<XElement> comps = encontradas.Select(n => new XElement(NS + "CompNfse",
				new XElement(NS + "Nfse",
					new XElement(NS + "InfNfse",
						new XElement(NS + "Numero", n.Numero),
						new XElement(NS + "CodigoVerificacao", n.CodigoVerificacao),
						new XElement(NS + "DataEmissao", n.DataEmissao),
						new XElement(NS + "DeclaracaoPrestacaoServico",
							new XElement(NS + "InfDeclaracaoPrestacaoServico",
								new XElement(NS + "Rps", n.Declaracao.Descendants(NS + "IdentificacaoRps").First()),
								n.Declaracao.Element(NS + "Competencia"),
								new XElement(NS + "OptanteSimplesNacional", (string)n.Declaracao.Element(NS + "OptanteSimplesNacional") == "1" ? "1" : "0"))))))).ToList();

			if (comps.Count == 0)
				return Mensagem(raiz, "E4", naoEncontrada);

			return new XElement(NS + raiz, lista == null ? comps : new XElement(NS + lista, comps));
		}

		private static XElement Mensagem(string raiz, string codigo, string mensagem)
		{
			return new XElement(NS + raiz,
				new XElement(NS + "ListaMensagemRetorno",
					new XElement(NS + "MensagemRetorno",
						new XElement(NS + "Codigo", codigo),
						new XElement(NS + "Mensagem", mensagem),
						new XElement(NS + "Correcao", "Confira os dados enviados"))));
		}
	}
}
