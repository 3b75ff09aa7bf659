using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
	public static class ValidadorXml
	{
		// VALIDA O DOCUMENTO CONTRA O SCHEMA QUE ESTA AO LADO DOS ASSEMBLIES
		public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
		{
			string erros = "";

			doc.Schemas.Add(ns, Path.Combine(AppContext.BaseDirectory, arquivoXsd));
			doc.Validate((sender, e) => erros += e.Message + Environment.NewLine);

			if (erros != "")
			{
				Log.WriteLine("Erros de validacao\r\n" + erros);
				throw new Exception("XML invalido: " + erros);
			}
			Log.WriteLine("XML validado com " + arquivoXsd);
		}
	}
}
