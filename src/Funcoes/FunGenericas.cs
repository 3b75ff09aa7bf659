using System;
using System.Xml;

namespace Funcoes
{
	public static class FunGenericas
	{
		// CRIA O DOCUMENTO A PARTIR DO TEXTO
		public static XmlDocument CriaXmlDocument(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		// RETORNA O ELEMENTO A ASSINAR: O PRIMEIRO COM O NOME DA TAG
		public static XmlElement CreateElementID(ref XmlDocument doc, string atributoId, string tag)
		{
			return (XmlElement)doc.GetElementsByTagName(tag)[0];
		}

		public static void SetaAtributoIdNaTag(ref XmlElement elemento, string atributo, string valor)
		{
			elemento.SetAttribute(atributo, valor);
		}

		public static void RemoveAtributoIdNaTag(ref XmlElement elemento, string atributo)
		{
			elemento.RemoveAttribute(atributo);
		}

		// BUSCA O PARAMETRO DA EMPRESA NO integrador_nfse.xml: <empresas><empresa><cnpj/><parametro/>...</empresa></empresas>
		public static String BuscaComplementosConfigurador(String cnpj, String chave)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load("integrador_nfse.xml");

			foreach (XmlNode empresa in doc.DocumentElement)
			{
				if (!empresa.FirstChild.InnerText.Equals(cnpj))
					continue;

				for (XmlNode parametro = empresa.FirstChild.NextSibling; parametro != null; parametro = parametro.NextSibling)
				{
					if (parametro.LocalName.Equals(chave))
						return parametro.InnerText;
				}
			}
			return "";
		}
	}
}
