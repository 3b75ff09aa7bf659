using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
	public class CustomSignedXml : SignedXml
	{
		public CustomSignedXml(XmlDocument documento) : base(documento)
		{
		}

		// REFERENCIA "#X": ELEMENTO COM Id="X", SENAO O PRIMEIRO ELEMENTO CHAMADO X
		public override XmlElement GetIdElement(XmlDocument documento, string idValue)
		{
			XmlElement elemento = base.GetIdElement(documento, idValue);

			if (elemento == null)
				elemento = documento.GetElementsByTagName(idValue)[0] as XmlElement;

			return elemento;
		}
	}
}
