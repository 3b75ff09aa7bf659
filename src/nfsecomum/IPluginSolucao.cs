/*
 * Contract through which the integrator drives a solution's plugin. Two calls return metadata
 * through ref strings: the version, and the production and test URLs. Five calls each take one
 * nfsetipos Beltaro envelope, the service URL and a certificate that may be null, and return the
 * service's reply as text in resposta. Only the lot-sending call also takes tentativas and
 * intervalo.
 */
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum
{
	// INTERFACE PELA QUAL O INTEGRADOR CARREGA O PLUGIN DE CADA SOLUCAO
	public interface IPluginSolucao
	{
		void Versao(ref string versao);
		void RetornaURLs(ref string producao, ref string homologacao);
		void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
		void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
	}
}
