/*
 * Signs one element of an XML document with enveloped XML-DSig, using an X.509 certificate's
 * private key. It then inserts the resulting Signature element beside the signed element and saves
 * the document as assinado.xml in the working directory. The document is changed in place through
 * the ref parameter, so a caller can sign an inner element first and an outer one next, each call
 * adding one signature.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using nfsecomum;
using Funcoes;

namespace assinadorXmlUberlandiaMg
{
	public class AssinadorXmlUberlandiaMG
	{
		public static void AssinaXML(X509Certificate2 cert, string elementosAssinar, string AttributoId, string TagAlternativaValidacao, ref XmlDocument xmlDoc)
		{

			Log.WriteLine(xmlDoc.OuterXml);
			CustomSignedXml signedXml = new CustomSignedXml(xmlDoc);

			nfsecomum.Log.WriteLine("Declarou CustomSignedXml");

			signedXml.SigningKey = cert.PrivateKey;

			nfsecomum.Log.WriteLine("signedXml.SigningKey");

			// The attribute changes below must happen before ComputeSignature, because the digest
			// is taken over the element as it stands at that moment.
			XmlElement elemento = FunGenericas.CreateElementID(ref xmlDoc, AttributoId, elementosAssinar);
			nfsecomum.Log.WriteLine("elemento.");
            if(AttributoId.ToUpper().Equals("INFDECLARACAOPRESTACAOSERVICO"))
            {
                Log.WriteLine("Setando atributo versão do XML");
                //adiciona anotação para nos casos de tag tiverem id com numeros sem sentido e tiver versão.
                FunGenericas.SetaAtributoIdNaTag(ref elemento, "versao", "2.02");

            }

			// An empty or whitespace alternative tag gives the element its Id attribute from
			// elementosAssinar; any other value removes that attribute instead.
			if (string.IsNullOrWhiteSpace(TagAlternativaValidacao))
				FunGenericas.SetaAtributoIdNaTag(ref elemento, AttributoId, elementosAssinar);
			else
				FunGenericas.RemoveAtributoIdNaTag(ref elemento, AttributoId);

			Reference reference = new Reference("#" + elementosAssinar);
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			// The enveloped transform strips any Signature nested in the referenced content before
			// inclusive C14N normalises what remains.
			reference.AddTransform(new XmlDsigC14NTransform());
			signedXml.AddReference(reference);
			nfsecomum.Log.WriteLine("signedXml.AddReference(reference);");

			// SignedInfo is canonicalised with exclusive C14N while the reference uses inclusive
			// C14N; both URIs are written into the signature for the receiver to apply.
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			nfsecomum.Log.WriteLine("SignedInfo.CanonicalizationMethod");

            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
			nfsecomum.Log.WriteLine("SignedInfo.SignatureMethod");

			signedXml.Signature.Id = "Lib2BizSign";
			nfsecomum.Log.WriteLine("signedXml.Signature.Id");

			KeyInfo keyInfo = new KeyInfo();
			nfsecomum.Log.WriteLine("KeyInfo keyInfo = new KeyInfo()");


			KeyInfoX509Data keyInfoData = new KeyInfoX509Data();
			signedXml.Signature.KeyInfo = keyInfo;
			keyInfoData.AddCertificate(cert);

			if (cert.IssuerName != null) keyInfoData.AddIssuerSerial(cert.IssuerName.Name, cert.SerialNumber ?? "");
			else keyInfoData.AddSubjectName(cert.SubjectName?.Name ?? "");

			nfsecomum.Log.WriteLine("keyInfoData.");

			keyInfo.AddClause(keyInfoData);
			nfsecomum.Log.WriteLine("keyInfo.AddClause(keyInfoData);");

			signedXml.ComputeSignature();
			nfsecomum.Log.WriteLine("signedXml.ComputeSignature();");

			XmlElement signedElement = signedXml.GetXml();
			nfsecomum.Log.WriteLine("signedXml.GetXml();");

			// Append allelements to the current XmlDocument
			var referenceXml = xmlDoc.GetElementsByTagName(elementosAssinar);
			var node = referenceXml[0].ParentNode;
			var importNode = (XmlElement)xmlDoc.ImportNode(signedElement, true);
			// Only the parent of the first element with that tag name receives the signature, as
			// its second child; with a single child, ChildNodes[1] is null and InsertBefore
			// appends at the end.
			node.InsertBefore(importNode, node.ChildNodes[1]);
			xmlDoc.Save("assinado.xml");
			nfsecomum.Log.WriteLine("xmlDoc.Save(assinado.xml)");


		}
	}


}
