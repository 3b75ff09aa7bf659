/*
 * Command-line driver that plays the integrator's role. It creates the uDigital plugin and prints
 * the version and both URLs the plugin reports. It then reads the envelope file twice: once as a
 * DOM, only to learn the root element's name, and once through XmlSerializer into the nfsetipos
 * type of that same name. Finally it hands the object, the URL and an optional PKCS#12 certificate
 * to the plugin method for that type, and prints the text the plugin returns in resposta.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;

// EXEMPLO QUE FAZ A PARTE DO INTEGRADOR: CARREGA O PLUGIN E RODA O TRABALHO DO ENVELOPE
// USO: exemplo <envelope.xml> <url do web service> [certificado.pfx] [senha]
namespace exemplo
{
	public class Program
	{
		public static void Main(string[] args)
		{
			IPluginSolucao plugin = new plugin_uDigital();
			string versao = "", producao = "", homologacao = "", resposta = "";

			plugin.Versao(ref versao);
			plugin.RetornaURLs(ref producao, ref homologacao);
			Console.WriteLine("Versao: " + versao);
			Console.WriteLine("URL de producao: " + producao);
			Console.WriteLine("URL de homologacao: " + homologacao);

			// O ELEMENTO RAIZ DO ENVELOPE DIZ O TIPO DO INTEGRADOR E O TRABALHO
			XmlDocument doc = new XmlDocument();
			doc.Load(args[0]);
			// The root name picks the type, with throwOnError set to true. A root of
			// BeltaroCancelarNfseEnvio resolves to nfsetipos.BeltaroCancelarNfseEnvio, while an
			// unknown name throws before anything is deserialized.
			Type tipo = typeof(BeltaroEnviarLoteRpsEnvio).Assembly.GetType("nfsetipos." + doc.DocumentElement.LocalName, true);
			object envio;
			using (StreamReader leitor = new StreamReader(args[0]))
				envio = new XmlSerializer(tipo).Deserialize(leitor);

			string url = args[1];
			// With only a .pfx argument the password is the empty string; with no third argument
			// the plugin receives a null certificate.
			X509Certificate2 certificado = args.Length > 2 ? X509CertificateLoader.LoadPkcs12FromFile(args[2], args.Length > 3 ? args[3] : "") : null;

			// A type that resolves but has no case here (for example tcLoteRps) leaves resposta as
			// "", so an empty response is printed.
			switch (envio)
			{
				case BeltaroEnviarLoteRpsEnvio lote:
					plugin.BeltaroEnviarLoteRpsSincrono(lote, url, certificado, 1, 0, ref resposta);
					break;
				case BeltaroConsultarLoteRpsEnvio consultaLote:
					plugin.BeltaroConsultarLoteRps(consultaLote, url, certificado, ref resposta);
					break;
				case BeltaroConsultarNfseRpsEnvio consultaRps:
					plugin.BeltaroConsultarNfseRps(consultaRps, url, certificado, ref resposta);
					break;
				case BeltaroConsultarNfseEnvio consultaNfse:
					plugin.BeltaroConsultarNfse(consultaNfse, url, certificado, ref resposta);
					break;
				case BeltaroCancelarNfseEnvio cancelamento:
					plugin.BeltaroCancelarNfse(cancelamento, url, certificado, ref resposta);
					break;
			}

			Console.WriteLine("Resposta:");
			Console.WriteLine(resposta);
		}
	}
}
