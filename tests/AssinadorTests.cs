/*
 * Checks the Uberlândia signer on a small synchronous lot. The RPS declaration is signed first and
 * the LoteRps second. The document is then reparsed from its text, and the test expects two
 * Signature elements, each placed right after the element it signs, both verifying with the test
 * certificate. Changing one Discriminacao must break both signatures, because that element lies
 * inside both signed subtrees.
 */
using System.Security.Cryptography.Xml;
using System.Xml;
using assinadorXmlUberlandiaMg;
using Funcoes;
using nfsecomum;
using Xunit;

namespace tests
{
	public class AssinadorTests
	{
		/// <summary>
		/// CheckSignature with verifySignatureOnly set to true checks only the signature value and
		/// digests against the certificate's key, not its chain, which a self-signed certificate
		/// would fail.
		/// </summary>
		private static bool Confere(XmlDocument doc, XmlNode assinatura)
		{
			CustomSignedXml signedXml = new CustomSignedXml(doc);
			signedXml.LoadXml((XmlElement)assinatura);
			return signedXml.CheckSignature(Apoio.Certificado, true);
		}

		[Fact]
		public void AssinaXML_AssinaRpsELoteComoOEnvioDoLote()
		{
			XmlDocument doc = FunGenericas.CriaXmlDocument("<EnviarLoteRpsSincronoEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><LoteRps Id=\"Lote1\" versao=\"2.04\"><NumeroLote>1</NumeroLote><ListaRps><Rps><InfDeclaracaoPrestacaoServico Id=\"ID_1A1\"><Discriminacao>Suporte</Discriminacao></InfDeclaracaoPrestacaoServico></Rps></ListaRps></LoteRps></EnviarLoteRpsSincronoEnvio>");
			// The RPS is signed before the lot. Its Signature element then sits inside LoteRps
			// when the lot digest is taken; inserting it afterwards would change the lot content
			// and break that digest.
			AssinadorXmlUberlandiaMG.AssinaXML(Apoio.Certificado, "InfDeclaracaoPrestacaoServico", "Id", "InfDeclaracaoPrestacaoServico", ref doc);
			AssinadorXmlUberlandiaMG.AssinaXML(Apoio.Certificado, "LoteRps", "Id", null, ref doc);

			// Verification runs on a fresh parse of the serialized text, as a receiver would see
			// it, not on the nodes the signer edited in memory.
			XmlDocument recebido = FunGenericas.CriaXmlDocument(doc.OuterXml);
			XmlNodeList assinaturas = recebido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			Assert.Equal(2, assinaturas.Count);
			// GetElementsByTagName returns elements in document order, so the signature nested
			// inside ListaRps comes before the one that follows LoteRps.
			Assert.Equal("InfDeclaracaoPrestacaoServico", assinaturas[0].PreviousSibling.LocalName);
			Assert.Equal("LoteRps", assinaturas[1].PreviousSibling.LocalName);
			Assert.True(Confere(recebido, assinaturas[0]));
			Assert.True(Confere(recebido, assinaturas[1]));

			// Discriminacao is inside both InfDeclaracaoPrestacaoServico and LoteRps, so both
			// digests must now fail.
			recebido.GetElementsByTagName("Discriminacao")[0].InnerText = "Alterada";
			Assert.False(Confere(recebido, assinaturas[0]));
			Assert.False(Confere(recebido, assinaturas[1]));
		}
	}
}
