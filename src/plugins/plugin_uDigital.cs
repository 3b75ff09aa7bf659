/*
 * Adapts the program's generic NFS-e requests to one web service's schema, sends them as SOAP and
 * maps each answer back into the generic response XML. Every operation follows one path: a
 * Converte method builds the service object, XmlSerializer turns it into text, AssinaXML signs it
 * where needed, ValidadorXml checks it against nfse_uDigital.xsd, and Transmite posts it. The raw
 * answer is read with tag-name lookups and rebuilt by string concatenation into the ref resposta
 * argument. Per-company settings change conversion, timeout and NFS-e numbering, and the lot query
 * can fall back to a query by RPS.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using nfsetipos;
using nfsecomum;
using Funcoes;

namespace plugins
{
    /// <summary>
    /// Each public operation takes a request envelope, a URL and a certificate and writes its
    /// result to resposta. Failures while reading the answer become MensagemRetorno entries with
    /// code E99 instead of exceptions; failures before that point, including the HTTP call,
    /// propagate to the caller.
    /// </summary>
    public class plugin_uDigital : IPluginSolucao
    {
		/// <summary>
		/// Reported to the host by Versao; it is the plugin's own version number, separate from the
		/// 2.04 data version the requests declare.
		/// </summary>
		private const string VERSAONOVA = "3";
		/// <summary>
		/// Text appended to the first log line of each operation, so a log shows which plugin build
		/// wrote it.
		/// </summary>
		private const string VERSAO     = "v3 01/07/2025";

		private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
		/// <summary>
		/// Sent unchanged inside the nfseCabecMsg CDATA of every SOAP call; its 2.04 matches the
		/// versao given to LoteRps in ConverteEnviarLoteRpsEnvio and to NfseCancelamento in
		/// MontaRetCancelamento.
		/// </summary>
		private const string CABECALHO = "<?xml version='1.0' encoding='UTF-8'?><cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.04\"><versaoDados>2.04</versaoDados></cabecalho>";

		/// <summary>
		/// The host reads the plugin version through the ref argument.
		/// </summary>
		public void Versao(ref string versao)
		{
			versao = VERSAONOVA;
		}

		/// <summary>
		/// Fixed production and homologation service addresses for the host to choose from; the
		/// operations themselves post to whatever url the caller passes.
		/// </summary>
		public void RetornaURLs(ref string producao, ref string homologacao)
		{
			producao     = "http://203.0.113.10:9083/tb/services/nfseSOAP?wsdl";
			homologacao  = "http://203.0.113.10:9083/tbhomolog/services/nfseSOAP?wsdl";
		}

		/// <summary>
		/// Certificate check with the RemoteCertificateValidationCallback signature: it logs the
		/// server certificate name and accepts it only when SslPolicyErrors is None.
		/// </summary>
		private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a lot for synchronous processing. Both signatures are applied to one XmlDocument
        /// before validation. The answer's outputXML payload then decides between a single error
        /// entry, a message list, or the lot's number, receipt date and protocol.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
			Log.WriteLine("plugin_uDigital BeltaroEnviarLoteRpsSincrono " + VERSAO);

			nfse_uDigital.EnviarLoteRpsEnvio   enviarLoteRpsEnvioDes;  //estrutura do arquivo ENVIO
            enviarLoteRpsEnvioDes = ConverteEnviarLoteRpsEnvio(envio);

            // 512000 is only the initial capacity; the MemoryStream grows if the serialized lot is
            // larger. The stream is rewound before its whole length is read back and decoded as
            // UTF-8, the serializer's default encoding.
            Stream fs1 = new MemoryStream(512000);

            // The serializer is created from the runtime type of the converted object, so the root
            // element and namespace come from that type's serialization metadata.
            XmlSerializer x1 = new XmlSerializer(enviarLoteRpsEnvioDes.GetType());
            x1.Serialize(fs1, enviarLoteRpsEnvioDes);
            fs1.Seek(0, SeekOrigin.Begin);
            byte[] bt = new byte[fs1.Length];
            fs1.Read(bt, 0, (int)fs1.Length);
            String stEntrada = System.Text.Encoding.UTF8.GetString(bt);

			// The serializer writes an EnviarLoteRpsEnvio root, so every occurrence of that text,
			// opening and closing tags included, is renamed to EnviarLoteRpsSincronoEnvio; a field
			// value containing the same text would be renamed too.
			stEntrada = stEntrada.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");

			Log.WriteLine("ENVIO convertido\r\n" + stEntrada);
			// --------------------------------------------------------------

			XmlDocument xmldoc = FunGenericas.CriaXmlDocument(stEntrada);

			// Assinar Xml
			if (certificado != null)
            {
				// The RPS is signed first, with a non-empty alternative tag, so AssinaXML removes
				// its Id attribute; only the parent of the first InfDeclaracaoPrestacaoServico
				// found receives this signature.
				assinadorXmlUberlandiaMg.AssinadorXmlUberlandiaMG.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", "InfDeclaracaoPrestacaoServico", ref xmldoc);
			}
			if (certificado != null)
            {
                // The lot is signed second so that its digest covers the RPS signature already
                // inserted; the other order would change the lot's content after its digest was
                // taken. Passing null makes AssinaXML set the Id attribute instead of removing it.
                assinadorXmlUberlandiaMg.AssinadorXmlUberlandiaMG.AssinaXML(certificado, "LoteRps", "Id", null, ref xmldoc);

            }

            // Taken from the document after the optional signing, so the transmitted text is the
            // same document that is validated below.
            stEntrada = xmldoc.OuterXml;
			Log.WriteLine("ENVIO assinado\r\n" + stEntrada);

			// Schema validation runs on the signed document, so the Signature elements are part of
			// what is checked.
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_uDigital.xsd", xmldoc);

			// TRANSMITE XML ASSINADO, VALIDADO, E RECEBE RESPOSTA
			string StrResposta = Transmite(url, certificado, "RecepcionarLoteRpsSincronoRequest", "RecepcionarLoteRpsSincrono", stEntrada, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
			Log.WriteLine("RESPOSTA\r\n" + StrResposta);
			// -------------------------------------------------

			try
			{
				XmlDocument xmlDocRead = new XmlDocument();
				xmlDocRead.LoadXml(StrResposta);

				// The service returns the real answer as escaped text inside an outputXML element
				// in any namespace; its InnerText is plain XML and is parsed into a second
				// document.
				var xmlOut = xmlDocRead.GetElementsByTagName("outputXML", "*");
				var xmlDocReadOutput = new XmlDocument();

				// A missing outputXML throws, and the catch below turns that into the generic E99
				// answer.
				if (xmlOut.Count == 0)
					throw new Exception("Tag conteúdo vazia");


				// LoadXml throws when the inner text is not well-formed, which also ends in the
				// catch.
				xmlDocReadOutput.LoadXml(xmlOut[0].InnerText);

                var nlProtocolo = xmlDocReadOutput.GetElementsByTagName("Protocolo", "*");
                var nlLote = xmlDocReadOutput.GetElementsByTagName("NumeroLote", "*");
                var nlReceb = xmlDocReadOutput.GetElementsByTagName("DataRecebimento", "*");
                var nlMensagemRetorno = xmlDocReadOutput.GetElementsByTagName("MensagemRetorno", "*");
                var codigo = xmlDocReadOutput.GetElementsByTagName("Codigo", "*");
                var mensagem = xmlDocReadOutput.GetElementsByTagName("Mensagem", "*");

                // Any Codigo element makes this an error answer built from the first Codigo and
                // the first Mensagem, with the message repeated as Correcao. If no Mensagem
                // exists, mensagem[0] is null and the catch takes over.
                if (codigo != null && codigo.Count > 0)
                {
                    resposta = "<EnviarLoteRpsResposta xmlns=\"" + NAMESPACE + "\">" +
                        "<ListaMensagemRetorno>" +
                            "<MensagemRetorno>" +
                                "<Codigo>" + codigo[0].InnerText + "</Codigo>" +
                                "<Mensagem>" + mensagem[0].InnerText + "</Mensagem>" +
                                "<Correcao>" + mensagem[0].InnerText + "</Correcao>" +
                            "</MensagemRetorno>" +
                        "</ListaMensagemRetorno>"+
                    "</EnviarLoteRpsResposta>";
                }
                else if (nlMensagemRetorno != null && nlMensagemRetorno.Count > 0 && nlProtocolo != null && nlProtocolo.Count > 0)
                {
                    // Reached when MensagemRetorno and Protocolo are present but no Codigo is.
                    // Each MensagemRetorno child is read by position as code, message and
                    // correction, so a node with fewer than three children throws into the catch.
                    String retornoEspecifico = "";
                    // The list is fetched again here but holds the same nodes as nlMensagemRetorno
                    // above.
                    nlMensagemRetorno = xmlDocReadOutput.GetElementsByTagName("MensagemRetorno", "*");
                    foreach (XmlNode xn in nlMensagemRetorno)
                    {
                        retornoEspecifico += "<MensagemRetorno>" +
                                "<Codigo>" + xn.ChildNodes.Item(0).InnerText + "</Codigo>" +
                                "<Mensagem>" + xn.ChildNodes.Item(1).InnerText + "</Mensagem>" +
                                "<Correcao>" + xn.ChildNodes.Item(2).InnerText + "</Correcao>" +
                            "</MensagemRetorno>";
                    }
                    // With several MensagemRetorno nodes, all are concatenated into one
                    // ListaMensagemRetorno in document order.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + retornoEspecifico + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    // Success path: the first NumeroLote, DataRecebimento and Protocolo are
                    // copied. If one is absent, the list indexer returns null, the dereference
                    // throws, and the catch reports E99.
                    String dtRecebimento = nlReceb[0].InnerText;
                    resposta = "<EnviarLoteRpsResposta xmlns=\"" + NAMESPACE + "\">" +
                            "<NumeroLote>" + nlLote[0].InnerText + "</NumeroLote>" +
                            "<DataRecebimento>" + dtRecebimento + "</DataRecebimento>" +
                            "<Protocolo>" + nlProtocolo[0].InnerText + "</Protocolo>" +
                        "</EnviarLoteRpsResposta>";
                }
            }
			catch (Exception ex)
			{
				// Any failure while reading the answer ends here; only ex.Message goes to the log,
				// and the caller gets a fixed E99 entry.
				Log.WriteLine("Nota com erro 2: catch" + ex.Message);
				resposta = "<EnviarLoteRpsResposta xmlns=\"" + NAMESPACE + "\">" +
					 "<ListaMensagemRetorno>" +
						 "<MensagemRetorno>" +
							 "<Codigo>E99</Codigo>" +
							 "<Mensagem>Erro de exceção no plugin_sigiss204</Mensagem>" +
							 "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
						 "</MensagemRetorno>" +
					 "</ListaMensagemRetorno>" +
				 "</EnviarLoteRpsResposta>";
			}
		}

		// METODO ASSINCRONO
		public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			// Asks for the result of a lot by protocol; no signature is applied. The answer may
			// arrive escaped, or it may hold an empty CompNfse that triggers a fallback query by
			// RPS. It is finally mapped to Situacao 4 with the notes, 3 with messages, or 1 after
			// an exception.
			Log.WriteLine("plugin_uDigital BeltaroConsultarLoteRps " + VERSAO);

			nfse_uDigital.ConsultarLoteRpsEnvio consultarLoteRpsEnvioDes;
			consultarLoteRpsEnvioDes = ConverteConsultarLoteRpsEnvio(envio);

			// Same serialize-and-read-back sequence as the lot submission, without the root
			// rename.
			Stream fs1 = new MemoryStream(512000);

			XmlSerializer x1 = new XmlSerializer(consultarLoteRpsEnvioDes.GetType());
			x1.Serialize(fs1, consultarLoteRpsEnvioDes);
			fs1.Seek(0, SeekOrigin.Begin);
			byte[] bt = new byte[fs1.Length];
			fs1.Read(bt, 0, (int)fs1.Length);
			String stEntrada = System.Text.Encoding.UTF8.GetString(bt);

			Log.WriteLine("ENVIO convertido\r\n" + stEntrada);
			// --------------------------------------------------------------

			XmlDocument xmldoc = FunGenericas.CriaXmlDocument(stEntrada);

			// VALIDADOR
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_uDigital.xsd", xmldoc);

			// TRANSMITE XML ASSINADO, VALIDADO, E RECEBE RESPOSTA
			string StrResposta = Transmite(url, certificado, "ConsultarLoteRpsRequest", "ConsultarLoteRps", stEntrada, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
			Log.WriteLine("RESPOSTA\r\n" + StrResposta);
			// -------------------------------------------------
			int iInicio, iFim;

			// When the inner XML arrives escaped, the entities are undone and the text is cut from
			// the first <ConsultarLoteRpsResposta to the end of the last closing tag. 27 is the
			// length of "</ConsultarLoteRpsResposta>". This runs outside the try, so a missing
			// opening tag makes IndexOf return -1 and Substring throw to the caller.
			if (StrResposta.Contains("&lt;") || StrResposta.Contains("&gt;"))
			{
				// &quot; is replaced before &lt; and &gt;, so quotes inside the embedded XML
				// become real quotes in the same pass; &amp; is left as it is.
				StrResposta = StrResposta.Replace("&quot;", "\"");
				StrResposta = StrResposta.Replace("&lt;", "<").Replace("&gt;", ">");
				iInicio = StrResposta.IndexOf("<ConsultarLoteRpsResposta");
				StrResposta = StrResposta.Substring(iInicio);
				iFim = StrResposta.LastIndexOf("</ConsultarLoteRpsResposta>") + 27;
				StrResposta = StrResposta.Substring(0, iFim);

				Log.WriteLine("RESPOSTA TRATADA\r\n" + StrResposta);
			}

			// A self-closing CompNfse with no full CompNfse element means the lot answer carries
			// no note, so the note is looked up by RPS instead, using a control file saved for
			// this company and protocol.
			if (StrResposta.Contains("CompNfse/>") && !StrResposta.Contains("CompNfse>"))
			{
				if (!Directory.Exists("controle"))
					Directory.CreateDirectory("controle");

				var numeroProtocolo = envio.ConsultarLoteRpsEnvio.Protocolo;
				// The control file name is the CPF/CNPJ, a dot and the protocol, e.g. "<cnpj>.987"
				// for protocol 987, read from the controle folder. Only its first line is read;
				// the pipe-separated fields are RPS number, series and type, in that order. A
				// missing file throws outside the try.
				String stArquivo = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + numeroProtocolo;
				StreamReader sr = new StreamReader(@"controle\" + stArquivo);
				String stLinha = "";
				stLinha = sr.ReadLine();
				String[] arrayDados = stLinha.Split('|');
				sr.Close();

				// The fallback request copies environment, credentials and provider from the lot
				// query, and the nested call uses the same url and certificate.
				BeltaroConsultarNfseRpsEnvio consultarNfseRps = new BeltaroConsultarNfseRpsEnvio();
				consultarNfseRps.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();
				consultarNfseRps.ConsultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
				consultarNfseRps.Ambiente = envio.Ambiente;
				consultarNfseRps.Credenciais = envio.Credenciais;
				consultarNfseRps.ConsultarNfseRpsEnvio.Prestador = envio.ConsultarLoteRpsEnvio.Prestador;
				consultarNfseRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = arrayDados[0].Trim();
				consultarNfseRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = arrayDados[1].Trim();
				// sbyte.Parse accepts surrounding whitespace, so only number and series need the
				// explicit Trim; a non-numeric type throws to the caller.
				consultarNfseRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = sbyte.Parse(arrayDados[2]);

				// The nested query writes its own ConsultarNfseRpsResposta into resposta, which
				// then becomes the text parsed below, so the Numero check and MontaCompNfse work
				// on that answer.
				BeltaroConsultarNfseRps(consultarNfseRps, url, certificado, ref resposta);
				StrResposta = resposta;
				StrResposta.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta");
			}

			try
			{
				XmlDocument xmlDocRead = new XmlDocument();

				xmlDocRead.LoadXml(StrResposta);

				// Any element with local name Numero, in any namespace, counts as a found note;
				// otherwise the answer is treated as a message list.
				var nfse = xmlDocRead.GetElementsByTagName("Numero", "*");

				if (nfse != null && nfse.Count > 0)
				{
					// MontaCompNfse parses the same text again and may normalise the NFS-e number
					// according to the company's numeroNotaPrefeitura setting.
					string CompNfse = MontaCompNfse(StrResposta, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>4</Situacao><ListaNfse>" + CompNfse + "</ListaNfse></ConsultarLoteRpsResposta>";
				}
				else
				{
					var nodes         = xmlDocRead.GetElementsByTagName("MensagemRetorno", "*");
					String retorno = "";

					// Each MensagemRetorno child is read by position as code, message and
					// correction; a node with fewer than three children makes Item return null,
					// and the catch answers with Situacao 1.
					foreach (XmlNode xn in nodes)
					{
						retorno += "<MensagemRetorno>" +
                            "<Codigo>" + xn.ChildNodes.Item(0).InnerText + "</Codigo>" +
                            "<Mensagem>" + xn.ChildNodes.Item(1).InnerText + "</Mensagem>" +
                            "<Correcao>" + xn.ChildNodes.Item(2).InnerText + "</Correcao>" +
                        "</MensagemRetorno>";
					}

					resposta = "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\">" +
                        "<Situacao>3</Situacao><ListaMensagemRetorno>" + retorno + "</ListaMensagemRetorno>" +
                    "</ConsultarLoteRpsResposta>";

				}
			}
			catch (Exception ex)
			{
				// Unlike the lot submission, the full ex.ToString() goes into Correcao, so the
				// caller receives the stack trace as well.
				Log.WriteLine("Nota com erro 2: catch" + ex.Message);
				resposta = "<ConsultarLoteRpsResposta xmlns=\"" + NAMESPACE + "\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin</Mensagem><Correcao>" + ex.ToString() + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
			}
		}

		/// <summary>
		/// Looks up one note by RPS number, series and type. It rebuilds the answer as a
		/// ConsultarNfseRpsResposta holding a single CompNfse, or a message list when no Numero is
		/// found. The lot query also calls it as its fallback.
		/// </summary>
		public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_uDigital BeltaroConsultarNfseRps " + VERSAO);

			nfse_uDigital.ConsultarNfseRpsEnvio consultarNfseRpsEnvioDes;  //estrutura do arquivo ENVIO
			consultarNfseRpsEnvioDes = ConverteConsultarNfseRpsEnvio(envio);

			Stream fs1 = new MemoryStream(512000);

			XmlSerializer x1 = new XmlSerializer(consultarNfseRpsEnvioDes.GetType());
			x1.Serialize(fs1, consultarNfseRpsEnvioDes);
			fs1.Seek(0, SeekOrigin.Begin);
			byte[] bt = new byte[fs1.Length];
			fs1.Read(bt, 0, (int)fs1.Length);
			String stEntrada = System.Text.Encoding.UTF8.GetString(bt);

			Log.WriteLine("ENVIO convertido\r\n" + stEntrada);
			// --------------------------------------------------------------

			XmlDocument xmldoc = FunGenericas.CriaXmlDocument(stEntrada);

			// VALIDADOR
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_uDigital.xsd", xmldoc);

			// TRANSMITE XML ASSINADO, VALIDADO, E RECEBE RESPOSTA
			string StrResposta = Transmite(url, certificado, "ConsultarNfsePorRpsRequest", "ConsultarNfsePorRps", stEntrada, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
			Log.WriteLine("RESPOSTA\r\n" + StrResposta);
			// -------------------------------------------------

			int iInicio, iFim;
			// Same unescaping as the lot query; "</ConsultarNfseRpsResposta>" is also 27
			// characters long, and this step likewise runs outside the try.
			if (StrResposta.Contains("&lt;") || StrResposta.Contains("&gt;"))
			{
				StrResposta = StrResposta.Replace("&quot;", "\"");
				StrResposta = StrResposta.Replace("&lt;", "<").Replace("&gt;", ">");
				iInicio = StrResposta.IndexOf("<ConsultarNfseRpsResposta");
				StrResposta = StrResposta.Substring(iInicio);
				iFim = StrResposta.LastIndexOf("</ConsultarNfseRpsResposta>") + 27;
				StrResposta = StrResposta.Substring(0, iFim);
				Log.WriteLine("RESPOSTA TRATADA\r\n" + StrResposta);
			}

			try
			{
				XmlDocument xmlDocRead = new XmlDocument();

				xmlDocRead.LoadXml(StrResposta);

				// Every lookup below runs over the whole answer; no list is scoped to a particular
				// note.
				XmlNodeList MensagemRetorno    = null;
				XmlNodeList DataEmissaoList    = null;
				XmlNodeList Numero             = null;
				XmlNodeList Serie              = null;
				XmlNodeList CodigoVerify       = null;
				XmlNodeList IdentificacaoRps   = null;
				String identificadorRPS = "";

				// Lookups are by local name, so Numero matches both the NFS-e number and the RPS
				// number inside IdentificacaoRps; index 0 is the first in document order.
				DataEmissaoList = xmlDocRead.GetElementsByTagName("DataEmissao", "*");
				Numero = xmlDocRead.GetElementsByTagName("Numero", "*");
				Serie = xmlDocRead.GetElementsByTagName("Serie", "*");
				// Kept from the request so the rebuilt answer still has a series when the service
				// returns no Serie element.
				var serieEnvio = envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
				CodigoVerify = xmlDocRead.GetElementsByTagName("CodigoVerificacao", "*");

				String m = "";

				IdentificacaoRps = xmlDocRead.GetElementsByTagName("IdentificacaoRps", "*");
				// Every IdentificacaoRps is visited, but only the last one's first child survives,
				// so with several notes the RPS number comes from the last.
				foreach (XmlNode idRps in IdentificacaoRps)
				{
					identificadorRPS = idRps.ChildNodes.Item(0).InnerText;
				}

				// Only the first NFS-e number, verification code and emission date are used. The
				// date passes through FormataData and is reused as RPS emission date and
				// Competencia, while Tipo and Status are fixed at 1. A missing CodigoVerificacao
				// or DataEmissao makes [0] null and falls into the catch.
				if (Numero != null && Numero.Count > 0)
				{
					resposta = "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\">"
							 + "<CompNfse>"
							 + "<Nfse>"
							 + "<InfNfse>"
							 + "<Numero>" + Numero[0].InnerText + "</Numero>"
							 + "<CodigoVerificacao>" + CodigoVerify[0].InnerText + "</CodigoVerificacao>"
							 + "<DataEmissao>" + FormataData(DataEmissaoList[0].InnerText) + "</DataEmissao>"
							 + "<DeclaracaoPrestacaoServico>"
							 + "<InfDeclaracaoPrestacaoServico>"
							 + "<Rps>"
							 + "<IdentificacaoRps>"
							 + "<Numero>" + identificadorRPS + "</Numero>"
							 + "<Serie>" + (Serie.Count > 0 ? Serie[0].InnerText : serieEnvio) + "</Serie>"
							 + "<Tipo>1</Tipo>"
							 + "</IdentificacaoRps>"
							 + "<DataEmissao>" + FormataData(DataEmissaoList[0].InnerText) + "</DataEmissao>"
							 + "<Status>1</Status>"
							 + "</Rps>"
							 + "<Competencia>" + FormataData(DataEmissaoList[0].InnerText) + "</Competencia>"
							 + "</InfDeclaracaoPrestacaoServico>"
							 + "</DeclaracaoPrestacaoServico>"
							 + "</InfNfse>"
							 + "</Nfse>"
							 + "</CompNfse>"
							 + "</ConsultarNfseRpsResposta>";
				}
				else
				{
					MensagemRetorno = xmlDocRead.GetElementsByTagName("MensagemRetorno", "*");

					// With no MensagemRetorno at all, a fixed E999 entry goes first, and any
					// Codigo and Mensagem pairs found elsewhere are still appended after it.
					if (MensagemRetorno.Count == 0)
					{
						m = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
					}

					XmlNodeList Codigo = xmlDocRead.GetElementsByTagName("Codigo", "*");
					XmlNodeList Mensagem = xmlDocRead.GetElementsByTagName("Mensagem", "*");

					// Codigo and Mensagem are paired by index, so Mensagem must have at least as
					// many entries as Codigo; a shorter list gives a null entry and the catch
					// takes over. No Correcao is written in this loop.
					for (int i = 0; i < Codigo.Count; i++)
					{
						m = m + "<MensagemRetorno><Codigo>" + Codigo[i].InnerText + "</Codigo><Mensagem>" + Mensagem[i].InnerText + "</Mensagem></MensagemRetorno>";
						Log.WriteLine("RESP " + m);
					}

					// The error answer declares the xsi and xsd prefixes besides the default
					// namespace, unlike the success answer above.
					resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + m + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
				}
			}
			catch (Exception ex)
			{
				// The exception message is placed in Mensagem, so the caller sees the cause
				// without the log.
				Log.WriteLine("Nota com erro 2: catch " + ex.Message);
				resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + ex.Message + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
			}
		}

		/// <summary>
		/// Queries notes issued by the provider through ConsultarNfseServicoPrestado, sending only
		/// the final number of the requested range. It answers with a ConsultarNfseFaixaResposta
		/// holding at most one CompNfse, built from the first matches.
		/// </summary>
		public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_uDigital BeltaroConsultarNfse " + VERSAO);

			nfse_uDigital.ConsultarNfseServicoPrestadoEnvio consultarNfseFaixaEnvioDes;  //estrutura do arquivo ENVIO
			consultarNfseFaixaEnvioDes = ConverteConsultarNfseEnvio(envio);

			Stream fs1 = new MemoryStream(512000);

			XmlSerializer x1 = new XmlSerializer(consultarNfseFaixaEnvioDes.GetType());
			x1.Serialize(fs1, consultarNfseFaixaEnvioDes);
			fs1.Seek(0, SeekOrigin.Begin);
			byte[] bt = new byte[fs1.Length];
			fs1.Read(bt, 0, (int)fs1.Length);
			String stEntrada = System.Text.Encoding.UTF8.GetString(bt);

			Log.WriteLine("ENVIO convertido\r\n" + stEntrada);
			// --------------------------------------------------------------

			XmlDocument xmldocRE = FunGenericas.CriaXmlDocument(stEntrada);

			// VALIDADOR
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_uDigital.xsd", xmldocRE);

			// TRANSMITE XML ASSINADO, VALIDADO, E RECEBE RESPOSTA
			string StrResposta = Transmite(url, certificado, "ConsultarNfseServicoPrestadoRequest", "ConsultarNfseServicoPrestado", stEntrada, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);

			// Unescapes the embedded answer so it parses as one document. &amp; is replaced last,
			// so "&amp;lt;" ends as "&lt;" rather than "<". Carriage-return entities are dropped
			// and both XML declaration forms are removed, since a declaration in the middle of a
			// document makes LoadXml fail.
			StrResposta = StrResposta.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&").Replace("&#13;", "")
									 .Replace("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "")
									 .Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");

			Log.WriteLine("RESPOSTA\r\n" + StrResposta);
			// -------------------------------------------------

			try
			{
				// TRANSFORMA RETORNO XML
				XmlDocument xmlDocRead = new XmlDocument();

				xmlDocRead.LoadXml(StrResposta);

				// CompNfse decides success; the other lists are fetched anyway and only used in
				// that branch.
				XmlNodeList list = xmlDocRead.GetElementsByTagName("CompNfse", "*");

				// VARIÁVEIS
				XmlNodeList DataEmissaoList = null;
				XmlNodeList Numero = null;
				XmlNodeList Serie = null;
				XmlNodeList CodigoVerify = null;

				DataEmissaoList = xmlDocRead.GetElementsByTagName("DataEmissao", "*");
				Numero = xmlDocRead.GetElementsByTagName("Numero", "*");
				CodigoVerify = xmlDocRead.GetElementsByTagName("CodigoVerificacao", "*");
				Serie = xmlDocRead.GetElementsByTagName("Serie", "*");

				// The namespace manager is built over the request document, not the answer,
				// because the XPath below searches what was sent; ns is the same NAMESPACE the
				// request was validated against.
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmldocRE.NameTable);
				nsmgr.AddNamespace("ns", NAMESPACE);

				// If the request holds no IdentificacaoRps/Numero, the RPS number falls back to
				// the second Numero in the answer, the one after the NFS-e number in document
				// order.
				XmlNode chavenfe = xmldocRE.SelectSingleNode("//ns:IdentificacaoRps/ns:Numero", nsmgr);

				// Any CompNfse in the answer means success; only the first NFS-e number, code,
				// date and series are copied, and a missing entry ends in the catch.
				if (list.Count > 0 && list != null)
				{
					string valNum = (chavenfe != null ? chavenfe.InnerText : Numero[1].InnerText);

					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
							 + "<ListaNfse>"
							 + "<CompNfse>"
							 + "<Nfse>"
							 + "<InfNfse>"
							 + "<Numero>" + Numero[0].InnerText + "</Numero>"
							 + "<CodigoVerificacao>" + CodigoVerify[0].InnerText + "</CodigoVerificacao>"
							 + "<DataEmissao>" + FormataData(DataEmissaoList[0].InnerText) + "</DataEmissao>"
							 + "<DeclaracaoPrestacaoServico>"
							 + "<InfDeclaracaoPrestacaoServico>"
							 + "<Rps>"
							 + "<IdentificacaoRps>"
							 + "<Numero>" + valNum + "</Numero>"
							 + "<Serie>" + Serie[0].InnerText + "</Serie>"
							 + "<Tipo>1</Tipo>"
							 + "</IdentificacaoRps>"
							 + "<DataEmissao>" + FormataData(DataEmissaoList[0].InnerText) + "</DataEmissao>"
							 + "<Status>1</Status>"
							 + "</Rps>"
							 + "<Competencia>" + FormataData(DataEmissaoList[0].InnerText) + "</Competencia>"
							 + "</InfDeclaracaoPrestacaoServico>"
							 + "</DeclaracaoPrestacaoServico>"
							 + "</InfNfse>"
							 + "</Nfse>"
							 + "</CompNfse>"
							 + "</ListaNfse>"
							 + "</ConsultarNfseFaixaResposta>";
				}
				else
				{
					// Without CompNfse the messages are gathered by montaMensagemRetorno, which
					// returns a "not found" entry when there are none.
					StrResposta = montaMensagemRetorno(StrResposta, "");

					resposta = "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + StrResposta + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
				}
			}
			catch (Exception ex)
			{
				// Here ex.Message is reported as Correcao under a fixed Mensagem.
				resposta = "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\">" +
						"<ListaMensagemRetorno>" +
							"<MensagemRetorno>" +
								"<Codigo>E99</Codigo>" +
								"<Mensagem>Erro de exceção no plugin_uDigital</Mensagem>" +
								"<Correcao>" + ex.Message + "</Correcao>" +
							"</MensagemRetorno>" +
						"</ListaMensagemRetorno>" +
					"</ConsultarNfseFaixaResposta>";
			}
		}

		/// <summary>
		/// Cancels one NFS-e: the converted request is signed on InfPedidoCancelamento, validated
		/// and sent. A Numero in the unwrapped answer counts as success, and the confirmation is
		/// then composed from the request data; otherwise the service messages are returned.
		/// </summary>
		public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
			Log.WriteLine("plugin_uDigital BeltaroCancelarNfse " + VERSAO);

			nfse_uDigital.CancelarNfseEnvio cancelarNfseEnvio;
			cancelarNfseEnvio = ConverteCancelarNfseEnvio(envio);

			Stream fs1 = new MemoryStream(512000);

			XmlSerializer x1 = new XmlSerializer(cancelarNfseEnvio.GetType());
			x1.Serialize(fs1, cancelarNfseEnvio);
			fs1.Seek(0, SeekOrigin.Begin);
			byte[] bt = new byte[fs1.Length];
			fs1.Read(bt, 0, (int)fs1.Length);
			String stEntrada = System.Text.Encoding.UTF8.GetString(bt);

			Log.WriteLine("ENVIO convertido\r\n" + stEntrada);
			// --------------------------------------------------------------

			XmlDocument xmldoc = FunGenericas.CriaXmlDocument(stEntrada);

			// Assinar Xml
			if (certificado != null)
			{
				// A null alternative tag makes AssinaXML set the Id attribute on
				// InfPedidoCancelamento; the Id value itself comes from ConverteCancelarNfseEnvio.
				assinadorXmlUberlandiaMg.AssinadorXmlUberlandiaMG.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmldoc);
				// Without a certificate, stEntrada stays the unsigned serialized text.
				stEntrada = xmldoc.OuterXml;
			}
			Log.WriteLine("ENVIO assinado\r\n" + stEntrada);

			// VALIDADOR
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_uDigital.xsd", xmldoc);

			// TRANSMITE XML ASSINADO, VALIDADO, E RECEBE RESPOSTA
			string StrResposta = Transmite(url, certificado, "CancelarNfseRequest", "CancelarNfse", stEntrada, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
			Log.WriteLine("RESPOSTA\r\n" + StrResposta);
			// -------------------------------------------------


			XmlDocument xmlDocRead = new XmlDocument();
			try
			{
				XmlDocument xmlDocRead1 = new XmlDocument();
				xmlDocRead1.LoadXml(StrResposta);

				// As in the lot submission, the real answer is the text inside outputXML.
				var xmlOut = xmlDocRead1.GetElementsByTagName("outputXML", "*");

				if (xmlOut.Count == 0)
					throw new Exception("Tag conteúdo vazia");

				// Malformed inner XML throws here and ends in the bare catch.
				xmlDocRead.LoadXml(xmlOut[0].InnerText);

                XmlNodeList nlNNFE = xmlDocRead.GetElementsByTagName("Numero", "*");

                // The confirmation is composed from the request's number, CPF/CNPJ, municipal
                // registration and municipality, with the current local time as DataHora.
                if (nlNNFE.Count > 0)
                {
                    // The answer starts with an XML declaration, followed by the RetCancelamento
                    // fragment wrapped in CancelarNfseResposta.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\">" + MontaRetCancelamento(StrResposta, envio) + "</CancelarNfseResposta>";
                }
                else
                {
                    // Messages are read from the unwrapped outputXML text, not from the SOAP
                    // envelope.
                    StrResposta = montaMensagemRetorno(xmlOut[0].InnerText, "");

                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\">" +
                        "<ListaMensagemRetorno>" + StrResposta + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
			catch
			{
				// The exception is neither logged nor returned; only a fixed E99 entry reaches the
				// caller.
				Log.WriteLine("Nota com erro 2: catch");
				resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_uDigital</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
			}
		}

		// TRANSMITE XML ASSINADO, VALIDADO, E RECEBE RESPOSTA
		private string Transmite(string url, X509Certificate2 certificado, string operacao, string soapaction, string xml, string cnpj)
		{
			// Posts the XML as a SOAP call and returns the raw response body. The XML travels
			// inside CDATA next to the fixed header. HTTP errors from GetResponse surface as
			// WebException, and no caller wraps this call in a try. Disabling Expect100Continue
			// sends the body at once instead of waiting for a 100 Continue reply.
			ServicePointManager.Expect100Continue = false;

			// SecurityProtocol is a process-wide static, so this setting also applies to every
			// later request the process makes.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
			
			// The client certificate is attached only for https addresses.
			if (url.ToLower().StartsWith("https"))
			{
				webRequest.ClientCertificates.Add(certificado);
			}

			webRequest.Method        = "POST";
			webRequest.ContentType   = "text/xml;charset=UTF-8";
			// The SOAPAction header carries the bare operation name, while the body element uses
			// the name with a Request suffix, e.g. CancelarNfse and CancelarNfseRequest.
			webRequest.Headers.Add("SOAPAction", soapaction);

			string xmlSoap = "";
			// Header and data are placed in CDATA sections, so the XML goes unescaped; the payload
			// must not contain "]]>", which closes a CDATA section.
			xmlSoap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:" +
				operacao + "><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + xml + "]]></nfseDadosMsg></nfse:" + operacao + "></soapenv:Body></soapenv:Envelope>";

			Log.WriteLine("URL DO SOAP: " + url);
			Log.WriteLine("soap: \n" + xmlSoap);

			// ALTERA TIMEOUT
			string timeout = FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim();
			
			// Timeout is a per-company setting in seconds. Values of 100 or less, or text TryParse
			// rejects (leaving 0), keep HttpWebRequest's default of 100000 ms; "120" becomes
			// 120000 ms.
			int valTimeout = 0;

			// CASO O TIMEOUT PARAMETRIZADO SEJA [menor] que 100 NÃO FAZ NADA
			int.TryParse(timeout, out valTimeout);
			
			// CASO O TIMEOUT PARAMETRIZADO SEJA [maior] DO QUE O PADRÃO DEFINE O NOVO TIMEOUT
			if (valTimeout > 100)
			{
				// The previous value is kept only to log the change from default to configured
				// timeout.
				var antigoTimeout = webRequest.Timeout;

				// CONVERTE DE SEGUNDOS PARA MILISEGUNDOS
				webRequest.Timeout = valTimeout*1000;

				Log.WriteLine("Timeout alterado de " + antigoTimeout + " para: " + webRequest.Timeout);
			} 

			var encoding = new UTF8Encoding();
			byte[]      bytes    = encoding.GetBytes(xmlSoap);

			// ContentLength uses the UTF-8 byte count, not the string length, so accented
			// characters are counted correctly.
			webRequest.ContentLength = bytes.Length;

			// The body is written and the stream closed before GetResponse, which completes the
			// send and waits up to the timeout.
			Stream stream = webRequest.GetRequestStream();
			stream.Write(bytes, 0, bytes.Length);
			stream.Close();

			// The whole body is returned as text; unwrapping escaped or outputXML answers is left
			// to each caller.
			WebResponse  response = webRequest.GetResponse();
			var        readStream = new StreamReader(response.GetResponseStream());
			String     soapResult = readStream.ReadToEnd();
			readStream.Close();

			return soapResult;
		}

		// CONVERTE EnviarLoteRpsEnvio
		public nfse_uDigital.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{

			// Maps the generic lot to the service's lot type, one RPS per position up to
			// QuantidadeRps, so the source ListaRps must have at least that many entries. Four
			// per-company settings compared with "sim" control the tomador, the competence day,
			// the retention responsible and the sub-items; naoEnviarTomador also changes the
			// caller's object.
			String naoEnviarTomador = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarTomador");
			String bPrimeiroDiaDoMes = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "dataCompetenciaPrimeiroDiaDoMes").Trim().ToLower();
			String bRespRetencao = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaResponsavelRetencao");
			String enviarSubitens = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnviarSubitens");

			if (naoEnviarTomador.Equals("sim", StringComparison.OrdinalIgnoreCase))
			{
				// Each source RPS gets a fresh empty tomador that replaces the caller's data in
				// place; later, an RPS whose RazaoSocial is then null or empty is sent without
				// TomadorServico.
				nfsetipos.tcDeclaracaoPrestacaoServico[] rpss = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps;

				foreach (nfsetipos.tcDeclaracaoPrestacaoServico rps in rpss)
				{
					rps.InfDeclaracaoPrestacaoServico.Tomador = new nfsetipos.tcDadosTomador();
				}
			}


			nfse_uDigital.EnviarLoteRpsEnvio enviarLoteRpsEnvioDes;
			enviarLoteRpsEnvioDes = new nfse_uDigital.EnviarLoteRpsEnvio();

			enviarLoteRpsEnvioDes.LoteRps = new nfse_uDigital.tcLoteRps();
			enviarLoteRpsEnvioDes.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
			// The lot is always declared as version 2.04, matching CABECALHO.
			enviarLoteRpsEnvioDes.LoteRps.versao = "2.04";
			enviarLoteRpsEnvioDes.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

			enviarLoteRpsEnvioDes.LoteRps.Prestador = new nfse_uDigital.tcIdentificacaoPessoaEmpresa();
			enviarLoteRpsEnvioDes.LoteRps.Prestador.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
			// Only Cpf maps to Cpf; every other choice value becomes Cnpj. The same rule is used
			// for every CPF/CNPJ below.
			enviarLoteRpsEnvioDes.LoteRps.Prestador.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
			enviarLoteRpsEnvioDes.LoteRps.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			enviarLoteRpsEnvioDes.LoteRps.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

			enviarLoteRpsEnvioDes.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
			// The destination array is sized from QuantidadeRps, not from the source array length.
			enviarLoteRpsEnvioDes.LoteRps.ListaRps = new nfse_uDigital.tcDeclaracaoPrestacaoServico[enviarLoteRpsEnvioDes.LoteRps.QuantidadeRps];

			for (int iItem = 0; iItem < enviarLoteRpsEnvioDes.LoteRps.QuantidadeRps; iItem++)
			{
				enviarLoteRpsEnvioDes.LoteRps.ListaRps[iItem] = new nfse_uDigital.tcDeclaracaoPrestacaoServico();
				enviarLoteRpsEnvioDes.LoteRps.ListaRps[iItem].InfDeclaracaoPrestacaoServico = new nfse_uDigital.tcInfDeclaracaoPrestacaoServico();

				// ENCURTA CAMINHO É A MESMA ESTRUTURA
				nfse_uDigital.tcInfDeclaracaoPrestacaoServico destino = enviarLoteRpsEnvioDes.LoteRps.ListaRps[iItem].InfDeclaracaoPrestacaoServico;
				nfsetipos.tcInfDeclaracaoPrestacaoServico origem = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[iItem].InfDeclaracaoPrestacaoServico;
				//---------------------------------------------

				destino.Rps = new nfse_uDigital.tcInfRps();

				nfse_uDigital.tcInfRps enRpsDes = destino.Rps;
				nfsetipos.tcInfRps enRpsOrig = origem.Rps;

				destino.Competencia = origem.Competencia;

				// Verifica se pega o primeiro dia do mes como competencia
				if (bPrimeiroDiaDoMes.Equals("sim", StringComparison.OrdinalIgnoreCase))
				{
					// With dataCompetenciaPrimeiroDiaDoMes set to sim, a competence on day 17 of a
					// month becomes day 1 of the same month and year, at midnight.
					var dataAjustada = ObterPrimeiroDiaDoMes(origem.Competencia);

					// Atribui o primeiro dia do mes a competencia
					destino.Competencia = dataAjustada;
				}

				destino.Servico = new nfse_uDigital.tcDadosServico();

				nfse_uDigital.tcDadosServico serDes = destino.Servico;
				nfsetipos.tcDadosServico serOrig = origem.Servico;

				// The RPS Id is "ID_" followed by number, series and type with no separators, e.g.
				// number 15, series A, type 1 gives "ID_15A1".
				destino.Id = "ID_" + enRpsOrig.IdentificacaoRps.Numero + enRpsOrig.IdentificacaoRps.Serie + enRpsOrig.IdentificacaoRps.Tipo;
				enRpsDes.IdentificacaoRps = new nfse_uDigital.tcIdentificacaoRps();
				enRpsDes.IdentificacaoRps.Numero = enRpsOrig.IdentificacaoRps.Numero;
				enRpsDes.IdentificacaoRps.Serie = enRpsOrig.IdentificacaoRps.Serie;
				enRpsDes.IdentificacaoRps.Tipo = enRpsOrig.IdentificacaoRps.Tipo;
				enRpsDes.DataEmissao = enRpsOrig.DataEmissao;
				enRpsDes.Status = enRpsOrig.Status;
				// RpsSubstituido is cleared, so the request carries no reference to a replaced
				// RPS.
				enRpsDes.RpsSubstituido = null;
				

				// Each Specified flag travels with its value, so XmlSerializer emits an optional
				// element only when the source had it.
				destino.RegimeEspecialTributacaoSpecified = origem.RegimeEspecialTributacaoSpecified;
				destino.RegimeEspecialTributacao          = origem.RegimeEspecialTributacao;
				destino.OptanteSimplesNacional = origem.OptanteSimplesNacional;

				destino.IncentivoFiscal = origem.IncentivoFiscal;

				serDes.Valores = new nfse_uDigital.tcValoresDeclaracaoServico();
				nfse_uDigital.tcValoresDeclaracaoServico desValo = serDes.Valores;
				nfsetipos.tcValoresDeclaracaoServico origVal = serOrig.Valores;

				desValo.ValorServicos = origVal.ValorServicos;
				desValo.ValorDeducoes = origVal.ValorDeducoes;
				desValo.ValorDeducoesSpecified = origVal.ValorDeducoesSpecified;
				desValo.ValorPis = origVal.ValorPis;
				desValo.ValorPisSpecified = origVal.ValorPisSpecified;
				desValo.ValorCofins = origVal.ValorCofins;
				desValo.ValorCofinsSpecified = origVal.ValorCofinsSpecified;
				desValo.ValorInss = origVal.ValorInss;
				desValo.ValorInssSpecified = origVal.ValorInssSpecified;
				desValo.ValorIr = origVal.ValorIr;
				desValo.ValorIrSpecified = origVal.ValorIrSpecified;
				desValo.ValorCsll = origVal.ValorCsll;
				desValo.ValorCsllSpecified = origVal.ValorCsllSpecified;
				desValo.OutrasRetencoes = origVal.OutrasRetencoes;
				desValo.OutrasRetencoesSpecified = origVal.OutrasRetencoesSpecified;
				desValo.ValorIss = origVal.ValorIss;
				desValo.ValorIssSpecified = origVal.ValorIssSpecified;
				desValo.Aliquota = origVal.Aliquota;
				desValo.AliquotaSpecified = origVal.AliquotaSpecified;
				desValo.DescontoIncondicionado = origVal.DescontoIncondicionado;
				desValo.DescontoIncondicionadoSpecified = origVal.DescontoIncondicionadoSpecified;
				desValo.DescontoCondicionado = origVal.DescontoCondicionado;
				desValo.DescontoCondicionadoSpecified = origVal.DescontoCondicionadoSpecified;

				// IssRetido is copied as given; ResponsavelRetencao is never copied from the
				// source and only set by the rule below.
				serDes.IssRetido = serOrig.IssRetido;

				// The retention responsible is sent only when enviaResponsavelRetencao is exactly
				// "sim" (case-sensitive here, unlike the other settings) and IssRetido is 1: 2
				// with an intermediary, 1 without.
				if (!string.IsNullOrWhiteSpace(bRespRetencao) && bRespRetencao.Equals("sim") && serOrig.IssRetido == 1)
				{
					serDes.ResponsavelRetencaoSpecified = true;
					if (destino.Intermediario != null)
						destino.Servico.ResponsavelRetencao = sbyte.Parse("2");
					else
						destino.Servico.ResponsavelRetencao = sbyte.Parse("1");
				}

				// RetornaItemListaServico accepts "0107" or "01.07"; codes missing from its table
				// map to Item0101.
				serDes.ItemListaServico                = RetornaItemListaServico(serOrig.ItemListaServico);
				serDes.CodigoCnaeSpecified		       = serOrig.CodigoCnaeSpecified;
				serDes.CodigoCnae				       = serOrig.CodigoCnae;
				serDes.CodigoTributacaoMunicipio       = serOrig.CodigoTributacaoMunicipio;
				serDes.Discriminacao                   = serOrig.Discriminacao;
				serDes.CodigoMunicipio                 = serOrig.CodigoMunicipio;
				serDes.CodigoPais					   = serOrig.CodigoPais;

				// Rate and ISS value are zeroed and marked unspecified after being copied above,
				// so XmlSerializer leaves both out of the request whatever the source held.
				serDes.Valores.Aliquota = 0.00M;
				serDes.Valores.AliquotaSpecified = false;

				serDes.Valores.ValorIss = 0.00M;
				serDes.Valores.ValorIssSpecified = false;

				serDes.ExigibilidadeISS = serOrig.ExigibilidadeISS;
				serDes.MunicipioIncidenciaSpecified = false;

				// MunicipioIncidencia is emitted only for exigibility codes 1, 6 and 7, and then
				// equals the service municipality.
				if (serOrig.ExigibilidadeISS == 1 || serOrig.ExigibilidadeISS == 6 || serOrig.ExigibilidadeISS == 7)
				{
					serDes.MunicipioIncidenciaSpecified = true;
					serDes.MunicipioIncidencia = serOrig.CodigoMunicipio;
				}


				// VERIFICA SE EXISTEM PARAMETROS PARA ENVIAR OS SUBITENS
				if (enviarSubitens.Equals("sim", StringComparison.OrdinalIgnoreCase))
				{
					// Sub-items come from orig.ComplementoServicos, the envelope-wide list, so
					// every RPS in the lot receives the same items. Descriptions over 255
					// characters keep their first 255. OpcaoItemTributavel is 2 when
					// OptanteSimplesNacional is 1, and 1 otherwise.
					serDes.Itens = new nfse_uDigital.Item[orig.ComplementoServicos.Length];

					for(int c= 0; c < serDes.Itens.Length; c++)
					{
						serDes.Itens[c] = new nfse_uDigital.Item();
						serDes.Itens[c].Descricao = orig.ComplementoServicos[c].Servico.Discriminacao.Length <= 255 ? orig.ComplementoServicos[c].Servico.Discriminacao : orig.ComplementoServicos[c].Servico.Discriminacao.Substring(0, 255);
						serDes.Itens[c].ValorUnitario = orig.ComplementoServicos[c].ValorUnitario;
						serDes.Itens[c].Quantidade = orig.ComplementoServicos[c].Quantidade;
						serDes.Itens[c].OpcaoItemTributavel = origem.OptanteSimplesNacional == 1 ? (SByte)2 : (SByte)1; 
					}
				}

				serDes.NumeroProcesso = serOrig.NumeroProcesso;

				destino.Prestador = new nfse_uDigital.tcIdentificacaoPessoaEmpresa();
				destino.Prestador.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
				destino.Prestador.CpfCnpj.ItemElementName = origem.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
				destino.Prestador.CpfCnpj.Item = origem.Prestador.CpfCnpj.Item;
				destino.Prestador.InscricaoMunicipal = origem.Prestador.InscricaoMunicipal;

				// LOGICA PARA AJUSTAR CONFORME MANUAL
				// CASO TOMADOR SEJA DO EXTERIOR E CODIGO DE EXEIGIBILIDADE SEJA [4] ENTÃO OBRIGAR A TAG DO CAMPO <CodigoPais> QUE DEVE TER O CODIGO DO PAIS SEM O ZERO A FRENTE
				if (serOrig.ExigibilidadeISS == 4)
				{
					if (orig.ComplementoServicos[iItem].Servico.CodigoPais != null)
						serDes.CodigoPais = orig.ComplementoServicos[iItem].Servico.CodigoPais;
				} 

                // Intermediario is cleared only after the retention rule above has read it.
                destino.Intermediario = null;

                String TomRazSoc = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[iItem].InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial;

                // The continue skips only the tomador and contact mapping; everything above for
                // this RPS is already filled in.
                if (naoEnviarTomador.Equals("sim", StringComparison.OrdinalIgnoreCase) && String.IsNullOrEmpty(TomRazSoc))
                    continue;


                destino.TomadorServico = new nfse_uDigital.tcDadosTomador();

				nfse_uDigital.tcDadosTomador desTOM = destino.TomadorServico;
				nfsetipos.tcDadosTomador origTOM = origem.Tomador;

				// Tomador identification is copied only when present, and CpfCnpj inside it only
				// when set; the municipal registration is copied even without a CPF/CNPJ.
				if (origTOM.IdentificacaoTomador != null)
				{
					desTOM.IdentificacaoTomador = new nfse_uDigital.tcIdentificacaoPessoaEmpresa();

					if (origTOM.IdentificacaoTomador.CpfCnpj != null)
					{
						desTOM.IdentificacaoTomador.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
						desTOM.IdentificacaoTomador.CpfCnpj.ItemElementName = origTOM.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
						desTOM.IdentificacaoTomador.CpfCnpj.Item = origTOM.IdentificacaoTomador.CpfCnpj.Item;
					}
					
					desTOM.IdentificacaoTomador.InscricaoMunicipal = origTOM.IdentificacaoTomador.InscricaoMunicipal;
				}
				// RazaoSocial is copied even when the tomador has no identification or address.
				desTOM.RazaoSocial = origTOM.RazaoSocial;
				if (origTOM.Endereco != null)
				{
					// Uf "EX" in any case marks a foreign tomador, whose country code is taken
					// from the service data. Any other Uf builds a national address whose state
					// goes through SelecionaUF. A null Uf throws at ToUpper.
					if (origTOM.Endereco.Uf.ToUpper().Equals("EX"))
					{
						serDes.CodigoMunicipio = serOrig.CodigoMunicipio;
						
						// O CODIGO DO PAIS DEVE ESTAR NA [REGRA DE TRIBUTAÇÃO], ESSE ONDE TEM QUE SER SEM O ZERO A FRENTE
						if (serOrig.CodigoPais != null)
							serDes.CodigoPais = serOrig.CodigoPais;

						// The foreign address holds no street data, only the trimmed country code,
						// which is null when the service has none.
						nfse_uDigital.tcEnderecoExterior desENDEXT = new nfse_uDigital.tcEnderecoExterior();
						desENDEXT.CodigoPais = serOrig.CodigoPais?.Trim();
						desTOM.Item = desENDEXT;
					}
					else
					{
						nfse_uDigital.tcEndereco desEO = new nfse_uDigital.tcEndereco();
						nfsetipos.tcEndereco origEO = origTOM.Endereco;
						desEO.Endereco = origEO.Endereco;
						desEO.Numero = origEO.Numero;
						desEO.Complemento = origEO.Complemento;
						desEO.Bairro = origEO.Bairro;
						desEO.CodigoMunicipio = origEO.CodigoMunicipio;
						desEO.Uf = SelecionaUF(origEO.Uf);
						desEO.Cep = origEO.Cep;
						desTOM.Item = desEO;

					}
				}

				// flag counts contact entries: 0 when phone and e-mail are both null, 2 when both
				// are non-null, 1 otherwise. The arrays are sized by it; the phone goes to slot 0,
				// the e-mail to slot 0 when alone or slot 1 next to a phone. Contato itself must
				// not be null.
				int flag = 0;

				if (origTOM.Contato.Telefone == null && origTOM.Contato.Email == null)
				{
					//em tese não faz nada.
				}
				else if (origTOM.Contato.Telefone != null && origTOM.Contato.Email != null)
				{
					flag = 2;
				}
				else
				{
					flag = 1;
				}

				if (flag != 0)
				{
					desTOM.Contato = new nfse_uDigital.tcContato();
					desTOM.Contato.Items = new string[flag];
					desTOM.Contato.ItemsElementName = new nfse_uDigital.ItemsChoiceType[flag];

					if (!string.IsNullOrEmpty(origTOM.Contato.Telefone))
					{
						desTOM.Contato.ItemsElementName[0] = nfse_uDigital.ItemsChoiceType.Telefone;
						desTOM.Contato.Items[0] = origTOM.Contato.Telefone;
					}

					if (!string.IsNullOrEmpty(origTOM.Contato.Email))
					{
						if (flag == 1)
						{
							desTOM.Contato.ItemsElementName[0] = nfse_uDigital.ItemsChoiceType.Email;
							desTOM.Contato.Items[0] = origTOM.Contato.Email;
						}
						else
						{
							desTOM.Contato.ItemsElementName[1] = nfse_uDigital.ItemsChoiceType.Email;
							desTOM.Contato.Items[1] = origTOM.Contato.Email;
						}
					}
				}
			}

			return enviarLoteRpsEnvioDes;
		}

		/// <summary>
		/// Builds a single-note GerarNfseEnvio from the lot's first RPS with the same mapping rules
		/// as the lot conversion, except that the RPS number goes through an int. Retention
		/// responsibility is copied as given, and the provider CPF/CNPJ value and municipal
		/// registration come from the lot header.
		/// </summary>
		private nfse_uDigital.GerarNfseEnvio ConverteGerarNfseEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{
			nfse_uDigital.GerarNfseEnvio nfseEnvioObj = new nfse_uDigital.GerarNfseEnvio();
			nfseEnvioObj.Rps = new nfse_uDigital.tcDeclaracaoPrestacaoServico();
			nfseEnvioObj.Rps.InfDeclaracaoPrestacaoServico = new nfse_uDigital.tcInfDeclaracaoPrestacaoServico();

			// ENCURTA CAMINHO
			nfse_uDigital.tcInfDeclaracaoPrestacaoServico dest = nfseEnvioObj.Rps.InfDeclaracaoPrestacaoServico;
			// ListaRps[0] must exist; later entries in the lot are not read.
			nfsetipos.tcInfDeclaracaoPrestacaoServico orige = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

			dest.Rps = new nfse_uDigital.tcInfRps();

			nfse_uDigital.tcInfRps enRpsDes = dest.Rps;
			nfsetipos.tcInfRps enRpsOrig = orige.Rps;

			dest.Competencia = orige.Competencia;
			dest.Servico = new nfse_uDigital.tcDadosServico();

			nfse_uDigital.tcDadosServico des = dest.Servico;
			nfsetipos.tcDadosServico ori = orige.Servico;

			enRpsDes.Id = enRpsOrig.Id;

			enRpsDes.IdentificacaoRps = new nfse_uDigital.tcIdentificacaoRps();
			// Convert.ToInt32 drops leading zeros, e.g. " 0042 " becomes "42"; a non-numeric or
			// out-of-range number throws.
			int valornumero = Convert.ToInt32(enRpsOrig.IdentificacaoRps.Numero.Trim());
			enRpsDes.IdentificacaoRps.Numero = valornumero.ToString();
			enRpsDes.IdentificacaoRps.Serie = enRpsOrig.IdentificacaoRps.Serie;
			enRpsDes.IdentificacaoRps.Tipo = enRpsOrig.IdentificacaoRps.Tipo;
			enRpsDes.DataEmissao = enRpsOrig.DataEmissao;
			enRpsDes.Status = enRpsOrig.Status;
			enRpsDes.RpsSubstituido = null;

			// The source RPS Id is used for both the inner Rps and InfDeclaracaoPrestacaoServico,
			// rather than the composed "ID_" value of the lot conversion.
			dest.Id = enRpsOrig.Id;
			dest.RegimeEspecialTributacaoSpecified = orige.RegimeEspecialTributacaoSpecified;
			dest.RegimeEspecialTributacao = orige.RegimeEspecialTributacao;
			dest.OptanteSimplesNacional = orige.OptanteSimplesNacional;
			dest.IncentivoFiscal = orige.IncentivoFiscal;

			des.Valores = new nfse_uDigital.tcValoresDeclaracaoServico();
			nfse_uDigital.tcValoresDeclaracaoServico desVal = des.Valores;
			nfsetipos.tcValoresDeclaracaoServico orVal = ori.Valores;

			desVal.ValorServicos = orVal.ValorServicos;
			desVal.ValorDeducoesSpecified = orVal.ValorDeducoesSpecified;
			desVal.ValorDeducoes = orVal.ValorDeducoes;
			desVal.ValorPisSpecified = orVal.ValorPisSpecified;
			desVal.ValorPis = orVal.ValorPis;
			desVal.ValorCofinsSpecified = orVal.ValorCofinsSpecified;
			desVal.ValorCofins = orVal.ValorCofins;
			desVal.ValorInssSpecified = orVal.ValorInssSpecified;
			desVal.ValorInss = orVal.ValorInss;
			desVal.ValorIrSpecified = orVal.ValorIrSpecified;
			desVal.ValorIr = orVal.ValorIr;
			desVal.ValorCsllSpecified = orVal.ValorCsllSpecified;
			desVal.ValorCsll = orVal.ValorCsll;
			desVal.OutrasRetencoesSpecified = orVal.OutrasRetencoesSpecified;
			desVal.OutrasRetencoes = orVal.OutrasRetencoes;
			desVal.ValorIss = orVal.ValorIss;
			desVal.ValorIssSpecified = orVal.ValorIssSpecified;
			desVal.Aliquota = orVal.Aliquota;
			desVal.AliquotaSpecified = orVal.AliquotaSpecified;
			desVal.DescontoIncondicionadoSpecified = orVal.DescontoIncondicionadoSpecified;
			desVal.DescontoIncondicionado = orVal.DescontoIncondicionado;
			desVal.DescontoCondicionadoSpecified = orVal.DescontoCondicionadoSpecified;
			desVal.DescontoCondicionado = orVal.DescontoCondicionado;

			des.IssRetido = ori.IssRetido;
			des.ResponsavelRetencao = ori.ResponsavelRetencao;
			des.ResponsavelRetencaoSpecified = ori.ResponsavelRetencaoSpecified;
			des.ItemListaServico = RetornaItemListaServico(ori.ItemListaServico);
			des.CodigoCnaeSpecified = ori.CodigoCnaeSpecified;
			des.CodigoCnae = ori.CodigoCnae;
			des.CodigoTributacaoMunicipio = ori.CodigoTributacaoMunicipio;
			des.Discriminacao = ori.Discriminacao;
			des.CodigoMunicipio = ori.CodigoMunicipio;
			des.CodigoPais = ori.CodigoPais;

			des.ExigibilidadeISS = ori.ExigibilidadeISS;
			des.MunicipioIncidenciaSpecified = false;

			// Same exigibility rule as the lot conversion: codes 1, 6 and 7 send the service
			// municipality as MunicipioIncidencia.
			if (ori.ExigibilidadeISS == 1 || ori.ExigibilidadeISS == 6 || ori.ExigibilidadeISS == 7)
			{
				des.MunicipioIncidenciaSpecified = true;
				des.MunicipioIncidencia = ori.CodigoMunicipio;
			}

			des.NumeroProcesso = ori.NumeroProcesso;

			// Tag prestador da nota
			dest.Prestador = new nfse_uDigital.tcIdentificacaoPessoaEmpresa();
			dest.Prestador.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = orige.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
			dest.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

			dest.TomadorServico = new nfse_uDigital.tcDadosTomador();
			nfse_uDigital.tcDadosTomador sub_dest = dest.TomadorServico;
			nfsetipos.tcDadosTomador sub_orige = orige.Tomador;

			if (sub_orige.IdentificacaoTomador != null)
			{
				sub_dest.IdentificacaoTomador = new nfse_uDigital.tcIdentificacaoPessoaEmpresa();

				if (sub_orige.IdentificacaoTomador.CpfCnpj != null)
				{
					sub_dest.IdentificacaoTomador.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
					sub_dest.IdentificacaoTomador.CpfCnpj.ItemElementName = sub_orige.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
					sub_dest.IdentificacaoTomador.CpfCnpj.Item = sub_orige.IdentificacaoTomador.CpfCnpj.Item;
				}
				sub_dest.IdentificacaoTomador.InscricaoMunicipal = sub_orige.IdentificacaoTomador.InscricaoMunicipal;
			}
			sub_dest.RazaoSocial = sub_orige.RazaoSocial;

			// For exigibility code 4 the country code comes from the first ComplementoServicos
			// entry when that entry has one.
			if (ori.ExigibilidadeISS == 4)
			{
				if (orig.ComplementoServicos[0].Servico.CodigoPais != null)
					des.CodigoPais = orig.ComplementoServicos[0].Servico.CodigoPais;
			}

			if (sub_orige.Endereco != null)
			{
				// For a foreign tomador, ori.CodigoPais must not be null, since Trim is called on
				// it.
				if (sub_orige.Endereco.Uf.ToUpper().Equals("EX"))
				{
					des.CodigoMunicipio = ori.CodigoMunicipio;
					
					if (ori.CodigoPais != null)
						des.CodigoPais = ori.CodigoPais;

					nfse_uDigital.tcEnderecoExterior sub_destEndExt = new nfse_uDigital.tcEnderecoExterior();
					sub_destEndExt.CodigoPais = ori.CodigoPais.Trim();
				}
				else
				{
					nfse_uDigital.tcEndereco sub_destEnd = new nfse_uDigital.tcEndereco();
					nfsetipos.tcEndereco sub_orig = sub_orige.Endereco;
					sub_destEnd.Endereco = sub_orig.Endereco;
					sub_destEnd.Numero = sub_orig.Numero;
					sub_destEnd.Complemento = sub_orig.Complemento;
					sub_destEnd.Bairro = sub_orig.Bairro;
					sub_destEnd.CodigoMunicipio = sub_orig.CodigoMunicipio;
					sub_destEnd.Uf = SelecionaUF(sub_orig.Uf);
					sub_destEnd.Cep = sub_orig.Cep;

					sub_dest.Item = sub_destEnd;
				}
			}

			int combinacao = 0;

			// Same contact rules as in the lot conversion: combinacao is the number of contact
			// slots, 0, 1 or 2.
			if (sub_orige.Contato.Telefone == null && sub_orige.Contato.Email == null)
			{
				//em tese não faz nada.
			}
			else if (sub_orige.Contato.Telefone != null && sub_orige.Contato.Email != null)
			{
				combinacao = 2;
			}
			else
			{
				combinacao = 1;
			}

			if (combinacao != 0)
			{
				sub_dest.Contato = new nfse_uDigital.tcContato();
				sub_dest.Contato.Items = new string[combinacao];
				sub_dest.Contato.ItemsElementName = new nfse_uDigital.ItemsChoiceType[combinacao];

				if (!string.IsNullOrEmpty(sub_orige.Contato.Telefone))
				{
					sub_dest.Contato.ItemsElementName[0] = nfse_uDigital.ItemsChoiceType.Telefone;
					sub_dest.Contato.Items[0] = sub_orige.Contato.Telefone;
				}

				if (!string.IsNullOrEmpty(sub_orige.Contato.Email))
				{
					if (combinacao == 1)
					{
						sub_dest.Contato.ItemsElementName[0] = nfse_uDigital.ItemsChoiceType.Email;
						sub_dest.Contato.Items[0] = sub_orige.Contato.Email;
					}
					else
					{
						sub_dest.Contato.ItemsElementName[1] = nfse_uDigital.ItemsChoiceType.Email;
						sub_dest.Contato.Items[1] = sub_orige.Contato.Email;
					}
				}
			}

			// Intermediario is left null, as in the lot conversion.
			dest.Intermediario = null;

			return nfseEnvioObj;
		}

		// CONVERTE ConsultarNfseServicoPrestadoEnvio
		public nfse_uDigital.ConsultarNfseServicoPrestadoEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
				{
					// Only the provider, the page and the final number of the requested range are
					// sent.
					nfse_uDigital.ConsultarNfseServicoPrestadoEnvio consultarNfseEnvioObj = new nfse_uDigital.ConsultarNfseServicoPrestadoEnvio();
                    consultarNfseEnvioObj.Prestador = new nfse_uDigital.tcIdentificacaoPessoaEmpresa();
                    consultarNfseEnvioObj.Prestador.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
                    consultarNfseEnvioObj.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
                    consultarNfseEnvioObj.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
                    consultarNfseEnvioObj.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
                    // The final number goes through FormataNumero, e.g. "123400000456" is sent as
                    // "456", while up to 9 characters pass unchanged.
                    consultarNfseEnvioObj.Item = FormataNumero(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);
                    consultarNfseEnvioObj.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;

					return consultarNfseEnvioObj;
				}

		// CONVERTE ConsultarLoteRpsEnvio
		public nfse_uDigital.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
		{
			// Copies provider identification and protocol, nothing else.
			nfse_uDigital.ConsultarLoteRpsEnvio consultarLoteRpsEnvioObj = new nfse_uDigital.ConsultarLoteRpsEnvio();

			consultarLoteRpsEnvioObj.Prestador = new nfse_uDigital.tcIdentificacaoPessoaEmpresa();
			consultarLoteRpsEnvioObj.Prestador.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
			consultarLoteRpsEnvioObj.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
			consultarLoteRpsEnvioObj.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
			consultarLoteRpsEnvioObj.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
			consultarLoteRpsEnvioObj.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;

			return consultarLoteRpsEnvioObj;
		}

		// CONVERTE ConsultarNfseRpsEnvio
		public nfse_uDigital.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
		{
			// Copies provider identification and the RPS number, series and type unchanged.
			nfse_uDigital.ConsultarNfseRpsEnvio consultarNfseRpsEnvioObj = new nfse_uDigital.ConsultarNfseRpsEnvio();

			consultarNfseRpsEnvioObj.Prestador = new nfse_uDigital.tcIdentificacaoPessoaEmpresa();
			consultarNfseRpsEnvioObj.Prestador.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
			consultarNfseRpsEnvioObj.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
			consultarNfseRpsEnvioObj.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
			consultarNfseRpsEnvioObj.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
			
			consultarNfseRpsEnvioObj.IdentificacaoRps = new nfse_uDigital.tcIdentificacaoRps();	
			consultarNfseRpsEnvioObj.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
			consultarNfseRpsEnvioObj.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
			consultarNfseRpsEnvioObj.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

			return consultarNfseRpsEnvioObj;
		}

		// CONVERTE CancelarNfseEnvio
		public nfse_uDigital.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
		{
			// Maps the cancellation request; the Id copied first is replaced further down by one
			// built from the normalised NFS-e number.
			nfse_uDigital.CancelarNfseEnvio cancelarNfseEnvioObj = new nfse_uDigital.CancelarNfseEnvio();
			cancelarNfseEnvioObj.Pedido = new nfse_uDigital.tcPedidoCancelamento();
			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento = new nfse_uDigital.tcInfPedidoCancelamento();
			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;

			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_uDigital.tcIdentificacaoNfse();
			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_uDigital.tcCpfCnpj();
			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == ItemChoiceType.Cpf ? nfse_uDigital.ItemChoiceType.Cpf : nfse_uDigital.ItemChoiceType.Cnpj;
			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

			string Num = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
			// The number is normalised twice: retornaNumeroNfse drops a four-character prefix from
			// values over 11 characters and reparses as long, then TrimStart removes any zeros
			// left. Example: "123400000456" becomes "456", and the Id becomes
			// "ID_PEDIDO_CANCELAMENTO_456".
			String numero = retornaNumeroNfse(Num);
			Num = numero.TrimStart('0');

			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.Id = "ID_PEDIDO_CANCELAMENTO_" + Num;
			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Num;

			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
			// CodigoCancelamento is taken from the request here, while MontaRetCancelamento writes
			// 2 in its confirmation.
			cancelarNfseEnvioObj.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;

			return cancelarNfseEnvioObj;
		}


		// RETORNA ITEM DA LISTA DE SERVIÇO
		public nfse_uDigital.tsItemListaServico RetornaItemListaServico(string item)
		{
			// A four-character code without a dot gets one after the first two characters, e.g.
			// "1401" becomes "14.01". Codes not listed below, such as "1.07" or "99.99", fall to
			// the default Item0101 without any error. A null item throws at Contains.
			if (!item.Contains(".") && item.Length == 4)
			{
				item = item.Substring(0, 2) + "." + item.Substring(item.Length - 2, 2);
			}

			switch (item)
			{
				case "01.01":
					return nfse_uDigital.tsItemListaServico.Item0101;
				case "01.02":
					return nfse_uDigital.tsItemListaServico.Item0102;
				case "01.03":
					return nfse_uDigital.tsItemListaServico.Item0103;
				case "01.04":
					return nfse_uDigital.tsItemListaServico.Item0104;
				case "01.05":
					return nfse_uDigital.tsItemListaServico.Item0105;
				case "01.06":
					return nfse_uDigital.tsItemListaServico.Item0106;
				case "01.07":
					return nfse_uDigital.tsItemListaServico.Item0107;
				case "01.08":
					return nfse_uDigital.tsItemListaServico.Item0108;
				case "02.01":
					return nfse_uDigital.tsItemListaServico.Item0201;
				case "03.02":
					return nfse_uDigital.tsItemListaServico.Item0302;
				case "03.03":
					return nfse_uDigital.tsItemListaServico.Item0303;
				case "03.04":
					return nfse_uDigital.tsItemListaServico.Item0304;
				case "03.05":
					return nfse_uDigital.tsItemListaServico.Item0305;
				case "04.01":
					return nfse_uDigital.tsItemListaServico.Item0401;
				case "04.02":
					return nfse_uDigital.tsItemListaServico.Item0402;
				case "04.03":
					return nfse_uDigital.tsItemListaServico.Item0403;
				case "04.04":
					return nfse_uDigital.tsItemListaServico.Item0404;
				case "04.05":
					return nfse_uDigital.tsItemListaServico.Item0405;
				case "04.06":
					return nfse_uDigital.tsItemListaServico.Item0406;
				case "04.07":
					return nfse_uDigital.tsItemListaServico.Item0407;
				case "04.08":
					return nfse_uDigital.tsItemListaServico.Item0408;
				case "04.09":
					return nfse_uDigital.tsItemListaServico.Item0409;
				case "04.10":
					return nfse_uDigital.tsItemListaServico.Item0410;
				case "04.11":
					return nfse_uDigital.tsItemListaServico.Item0411;
				case "04.12":
					return nfse_uDigital.tsItemListaServico.Item0412;
				case "04.13":
					return nfse_uDigital.tsItemListaServico.Item0413;
				case "04.14":
					return nfse_uDigital.tsItemListaServico.Item0414;
				case "04.15":
					return nfse_uDigital.tsItemListaServico.Item0415;
				case "04.16":
					return nfse_uDigital.tsItemListaServico.Item0416;
				case "04.17":
					return nfse_uDigital.tsItemListaServico.Item0417;
				case "04.18":
					return nfse_uDigital.tsItemListaServico.Item0418;
				case "04.19":
					return nfse_uDigital.tsItemListaServico.Item0419;
				case "04.20":
					return nfse_uDigital.tsItemListaServico.Item0420;
				case "04.21":
					return nfse_uDigital.tsItemListaServico.Item0421;
				case "04.22":
					return nfse_uDigital.tsItemListaServico.Item0422;
				case "04.23":
					return nfse_uDigital.tsItemListaServico.Item0423;
				case "05.01":
					return nfse_uDigital.tsItemListaServico.Item0501;
				case "05.02":
					return nfse_uDigital.tsItemListaServico.Item0502;
				case "05.03":
					return nfse_uDigital.tsItemListaServico.Item0503;
				case "05.04":
					return nfse_uDigital.tsItemListaServico.Item0504;
				case "05.05":
					return nfse_uDigital.tsItemListaServico.Item0505;
				case "05.06":
					return nfse_uDigital.tsItemListaServico.Item0506;
				case "05.07":
					return nfse_uDigital.tsItemListaServico.Item0507;
				case "05.08":
					return nfse_uDigital.tsItemListaServico.Item0508;
				case "05.09":
					return nfse_uDigital.tsItemListaServico.Item0509;
				case "06.01":
					return nfse_uDigital.tsItemListaServico.Item0601;
				case "06.02":
					return nfse_uDigital.tsItemListaServico.Item0602;
				case "06.03":
					return nfse_uDigital.tsItemListaServico.Item0603;
				case "06.04":
					return nfse_uDigital.tsItemListaServico.Item0604;
				case "06.05":
					return nfse_uDigital.tsItemListaServico.Item0605;
				case "07.01":
					return nfse_uDigital.tsItemListaServico.Item0701;
				case "07.02":
					return nfse_uDigital.tsItemListaServico.Item0702;
				case "07.03":
					return nfse_uDigital.tsItemListaServico.Item0703;
				case "07.04":
					return nfse_uDigital.tsItemListaServico.Item0704;
				case "07.05":
					return nfse_uDigital.tsItemListaServico.Item0705;
				case "07.06":
					return nfse_uDigital.tsItemListaServico.Item0706;
				case "07.07":
					return nfse_uDigital.tsItemListaServico.Item0707;
				case "07.08":
					return nfse_uDigital.tsItemListaServico.Item0708;
				case "07.09":
					return nfse_uDigital.tsItemListaServico.Item0709;
				case "07.10":
					return nfse_uDigital.tsItemListaServico.Item0710;
				case "07.11":
					return nfse_uDigital.tsItemListaServico.Item0711;
				case "07.12":
					return nfse_uDigital.tsItemListaServico.Item0712;
				case "07.13":
					return nfse_uDigital.tsItemListaServico.Item0713;
				case "07.16":
					return nfse_uDigital.tsItemListaServico.Item0716;
				case "07.17":
					return nfse_uDigital.tsItemListaServico.Item0717;
				case "07.18":
					return nfse_uDigital.tsItemListaServico.Item0718;
				case "07.19":
					return nfse_uDigital.tsItemListaServico.Item0719;
				case "07.20":
					return nfse_uDigital.tsItemListaServico.Item0720;
				case "07.21":
					return nfse_uDigital.tsItemListaServico.Item0721;
				case "07.22":
					return nfse_uDigital.tsItemListaServico.Item0722;
				case "08.01":
					return nfse_uDigital.tsItemListaServico.Item0801;
				case "08.02":
					return nfse_uDigital.tsItemListaServico.Item0802;
				case "09.01":
					return nfse_uDigital.tsItemListaServico.Item0901;
				case "09.02":
					return nfse_uDigital.tsItemListaServico.Item0902;
				case "09.03":
					return nfse_uDigital.tsItemListaServico.Item0903;
				case "10.01":
					return nfse_uDigital.tsItemListaServico.Item1001;
				case "10.02":
					return nfse_uDigital.tsItemListaServico.Item1002;
				case "10.03":
					return nfse_uDigital.tsItemListaServico.Item1003;
				case "10.04":
					return nfse_uDigital.tsItemListaServico.Item1004;
				case "10.05":
					return nfse_uDigital.tsItemListaServico.Item1005;
				case "10.06":
					return nfse_uDigital.tsItemListaServico.Item1006;
				case "10.07":
					return nfse_uDigital.tsItemListaServico.Item1007;
				case "10.08":
					return nfse_uDigital.tsItemListaServico.Item1008;
				case "10.09":
					return nfse_uDigital.tsItemListaServico.Item1009;
				case "10.10":
					return nfse_uDigital.tsItemListaServico.Item1010;
				case "11.01":
					return nfse_uDigital.tsItemListaServico.Item1101;
				case "11.02":
					return nfse_uDigital.tsItemListaServico.Item1102;
				case "11.03":
					return nfse_uDigital.tsItemListaServico.Item1103;
				case "11.04":
					return nfse_uDigital.tsItemListaServico.Item1104;
				case "12.01":
					return nfse_uDigital.tsItemListaServico.Item1201;
				case "12.02":
					return nfse_uDigital.tsItemListaServico.Item1202;
				case "12.03":
					return nfse_uDigital.tsItemListaServico.Item1203;
				case "12.04":
					return nfse_uDigital.tsItemListaServico.Item1204;
				case "12.05":
					return nfse_uDigital.tsItemListaServico.Item1205;
				case "12.06":
					return nfse_uDigital.tsItemListaServico.Item1206;
				case "12.07":
					return nfse_uDigital.tsItemListaServico.Item1207;
				case "12.08":
					return nfse_uDigital.tsItemListaServico.Item1208;
				case "12.09":
					return nfse_uDigital.tsItemListaServico.Item1209;
				case "12.10":
					return nfse_uDigital.tsItemListaServico.Item1210;
				case "12.11":
					return nfse_uDigital.tsItemListaServico.Item1211;
				case "12.12":
					return nfse_uDigital.tsItemListaServico.Item1212;
				case "12.13":
					return nfse_uDigital.tsItemListaServico.Item1213;
				case "12.14":
					return nfse_uDigital.tsItemListaServico.Item1214;
				case "12.15":
					return nfse_uDigital.tsItemListaServico.Item1215;
				case "12.16":
					return nfse_uDigital.tsItemListaServico.Item1216;
				case "12.17":
					return nfse_uDigital.tsItemListaServico.Item1217;
				case "13.02":
					return nfse_uDigital.tsItemListaServico.Item1302;
				case "13.03":
					return nfse_uDigital.tsItemListaServico.Item1303;
				case "13.04":
					return nfse_uDigital.tsItemListaServico.Item1304;
				case "13.05":
					return nfse_uDigital.tsItemListaServico.Item1305;
				case "14.01":
					return nfse_uDigital.tsItemListaServico.Item1401;
				case "14.02":
					return nfse_uDigital.tsItemListaServico.Item1402;
				case "14.03":
					return nfse_uDigital.tsItemListaServico.Item1403;
				case "14.04":
					return nfse_uDigital.tsItemListaServico.Item1404;
				case "14.05":
					return nfse_uDigital.tsItemListaServico.Item1405;
				case "14.06":
					return nfse_uDigital.tsItemListaServico.Item1406;
				case "14.07":
					return nfse_uDigital.tsItemListaServico.Item1407;
				case "14.08":
					return nfse_uDigital.tsItemListaServico.Item1408;
				case "14.09":
					return nfse_uDigital.tsItemListaServico.Item1409;
				case "14.10":
					return nfse_uDigital.tsItemListaServico.Item1410;
				case "14.11":
					return nfse_uDigital.tsItemListaServico.Item1411;
				case "14.12":
					return nfse_uDigital.tsItemListaServico.Item1412;
				case "14.13":
					return nfse_uDigital.tsItemListaServico.Item1413;
				case "15.01":
					return nfse_uDigital.tsItemListaServico.Item1501;
				case "15.02":
					return nfse_uDigital.tsItemListaServico.Item1502;
				case "15.03":
					return nfse_uDigital.tsItemListaServico.Item1503;
				case "15.04":
					return nfse_uDigital.tsItemListaServico.Item1504;
				case "15.05":
					return nfse_uDigital.tsItemListaServico.Item1505;
				case "15.06":
					return nfse_uDigital.tsItemListaServico.Item1506;
				case "15.07":
					return nfse_uDigital.tsItemListaServico.Item1507;
				case "15.08":
					return nfse_uDigital.tsItemListaServico.Item1508;
				case "15.09":
					return nfse_uDigital.tsItemListaServico.Item1509;
				case "15.10":
					return nfse_uDigital.tsItemListaServico.Item1510;
				case "15.11":
					return nfse_uDigital.tsItemListaServico.Item1511;
				case "15.12":
					return nfse_uDigital.tsItemListaServico.Item1512;
				case "15.13":
					return nfse_uDigital.tsItemListaServico.Item1513;
				case "15.14":
					return nfse_uDigital.tsItemListaServico.Item1514;
				case "15.15":
					return nfse_uDigital.tsItemListaServico.Item1515;
				case "15.16":
					return nfse_uDigital.tsItemListaServico.Item1516;
				case "15.17":
					return nfse_uDigital.tsItemListaServico.Item1517;
				case "15.18":
					return nfse_uDigital.tsItemListaServico.Item1518;
				case "16.01":
					return nfse_uDigital.tsItemListaServico.Item1601;
				case "17.01":
					return nfse_uDigital.tsItemListaServico.Item1701;
				case "17.02":
					return nfse_uDigital.tsItemListaServico.Item1702;
				case "17.03":
					return nfse_uDigital.tsItemListaServico.Item1703;
				case "17.04":
					return nfse_uDigital.tsItemListaServico.Item1704;
				case "17.05":
					return nfse_uDigital.tsItemListaServico.Item1705;
				case "17.06":
					return nfse_uDigital.tsItemListaServico.Item1706;
				case "17.08":
					return nfse_uDigital.tsItemListaServico.Item1708;
				case "17.09":
					return nfse_uDigital.tsItemListaServico.Item1709;
				case "17.10":
					return nfse_uDigital.tsItemListaServico.Item1710;
				case "17.11":
					return nfse_uDigital.tsItemListaServico.Item1711;
				case "17.12":
					return nfse_uDigital.tsItemListaServico.Item1712;
				case "17.13":
					return nfse_uDigital.tsItemListaServico.Item1713;
				case "17.14":
					return nfse_uDigital.tsItemListaServico.Item1714;
				case "17.15":
					return nfse_uDigital.tsItemListaServico.Item1715;
				case "17.16":
					return nfse_uDigital.tsItemListaServico.Item1716;
				case "17.17":
					return nfse_uDigital.tsItemListaServico.Item1717;
				case "17.18":
					return nfse_uDigital.tsItemListaServico.Item1718;
				case "17.19":
					return nfse_uDigital.tsItemListaServico.Item1719;
				case "17.20":
					return nfse_uDigital.tsItemListaServico.Item1720;
				case "17.21":
					return nfse_uDigital.tsItemListaServico.Item1721;
				case "17.22":
					return nfse_uDigital.tsItemListaServico.Item1722;
				case "17.23":
					return nfse_uDigital.tsItemListaServico.Item1723;
				case "17.24":
					return nfse_uDigital.tsItemListaServico.Item1724;
				case "18.01":
					return nfse_uDigital.tsItemListaServico.Item1801;
				case "19.01":
					return nfse_uDigital.tsItemListaServico.Item1901;
				case "20.01":
					return nfse_uDigital.tsItemListaServico.Item2001;
				case "20.02":
					return nfse_uDigital.tsItemListaServico.Item2002;
				case "20.03":
					return nfse_uDigital.tsItemListaServico.Item2003;
				case "21.01":
					return nfse_uDigital.tsItemListaServico.Item2101;
				case "22.01":
					return nfse_uDigital.tsItemListaServico.Item2201;
				case "23.01":
					return nfse_uDigital.tsItemListaServico.Item2301;
				case "24.01":
					return nfse_uDigital.tsItemListaServico.Item2401;
				case "25.01":
					return nfse_uDigital.tsItemListaServico.Item2501;
				case "25.02":
					return nfse_uDigital.tsItemListaServico.Item2502;
				case "25.03":
					return nfse_uDigital.tsItemListaServico.Item2503;
				case "25.04":
					return nfse_uDigital.tsItemListaServico.Item2504;
				case "26.01":
					return nfse_uDigital.tsItemListaServico.Item2601;
				case "27.01":
					return nfse_uDigital.tsItemListaServico.Item2701;
				case "28.01":
					return nfse_uDigital.tsItemListaServico.Item2801;
				case "29.01":
					return nfse_uDigital.tsItemListaServico.Item2901;
				case "30.01":
					return nfse_uDigital.tsItemListaServico.Item3001;
				case "31.01":
					return nfse_uDigital.tsItemListaServico.Item3101;
				case "32.01":
					return nfse_uDigital.tsItemListaServico.Item3201;
				case "33.01":
					return nfse_uDigital.tsItemListaServico.Item3301;
				case "34.01":
					return nfse_uDigital.tsItemListaServico.Item3401;
				case "35.01":
					return nfse_uDigital.tsItemListaServico.Item3501;
				case "36.01":
					return nfse_uDigital.tsItemListaServico.Item3601;
				case "37.01":
					return nfse_uDigital.tsItemListaServico.Item3701;
				case "38.01":
					return nfse_uDigital.tsItemListaServico.Item3801;
				case "39.01":
					return nfse_uDigital.tsItemListaServico.Item3901;
				case "40.01":
					return nfse_uDigital.tsItemListaServico.Item4001;
				default:
					return nfse_uDigital.tsItemListaServico.Item0101;
			}

		}

		// Seleciona UF
		public nfse_uDigital.tsUf SelecionaUF(string estado)
		{
			// Case-insensitive match on the two-letter state code; anything else, including "EX",
			// returns DF. A null estado throws at ToUpper.
			if (estado.ToUpper().Equals("AC"))
				return nfse_uDigital.tsUf.AC;
			else if (estado.ToUpper().Equals("AL"))
				return nfse_uDigital.tsUf.AL;
			else if (estado.ToUpper().Equals("AM"))
				return nfse_uDigital.tsUf.AM;
			else if (estado.ToUpper().Equals("AP"))
				return nfse_uDigital.tsUf.AP;
			else if (estado.ToUpper().Equals("BA"))
				return nfse_uDigital.tsUf.BA;
			else if (estado.ToUpper().Equals("CE"))
				return nfse_uDigital.tsUf.CE;
			else if (estado.ToUpper().Equals("DF"))
				return nfse_uDigital.tsUf.DF;
			else if (estado.ToUpper().Equals("ES"))
				return nfse_uDigital.tsUf.ES;
			else if (estado.ToUpper().Equals("GO"))
				return nfse_uDigital.tsUf.GO;
			else if (estado.ToUpper().Equals("MA"))
				return nfse_uDigital.tsUf.MA;
			else if (estado.ToUpper().Equals("MG"))
				return nfse_uDigital.tsUf.MG;
			else if (estado.ToUpper().Equals("MS"))
				return nfse_uDigital.tsUf.MS;
			else if (estado.ToUpper().Equals("MT"))
				return nfse_uDigital.tsUf.MT;
			else if (estado.ToUpper().Equals("PA"))
				return nfse_uDigital.tsUf.PA;
			else if (estado.ToUpper().Equals("PB"))
				return nfse_uDigital.tsUf.PB;
			else if (estado.ToUpper().Equals("PE"))
				return nfse_uDigital.tsUf.PE;
			else if (estado.ToUpper().Equals("PI"))
				return nfse_uDigital.tsUf.PI;
			else if (estado.ToUpper().Equals("PR"))
				return nfse_uDigital.tsUf.PR;
			else if (estado.ToUpper().Equals("RJ"))
				return nfse_uDigital.tsUf.RJ;
			else if (estado.ToUpper().Equals("RN"))
				return nfse_uDigital.tsUf.RN;
			else if (estado.ToUpper().Equals("RO"))
				return nfse_uDigital.tsUf.RO;
			else if (estado.ToUpper().Equals("RR"))
				return nfse_uDigital.tsUf.RR;
			else if (estado.ToUpper().Equals("RS"))
				return nfse_uDigital.tsUf.RS;
			else if (estado.ToUpper().Equals("SC"))
				return nfse_uDigital.tsUf.SC;
			else if (estado.ToUpper().Equals("SE"))
				return nfse_uDigital.tsUf.SE;
			else if (estado.ToUpper().Equals("SP"))
				return nfse_uDigital.tsUf.SP;
			else if (estado.ToUpper().Equals("TO"))
				return nfse_uDigital.tsUf.TO;
			else
				return nfse_uDigital.tsUf.DF;
		}





		// MONTA COMPNFSE DE RETORNO
		private string MontaCompNfse(string respPrefeitura, string cnpj)
		{
			// DECLARAÇÃO DA ESTRUTURA DE RESPOSTA
			XmlDocument respPref = new XmlDocument();
			// Rebuilds one CompNfse from the service answer. Numero, CodigoVerificacao and
			// OptanteSimplesNacional are searched by local name in any namespace, but
			// IdentificacaoRps and DataEmissao by qualified name only. A prefixed element of those
			// two is therefore not found, and the [0] access throws into the caller's catch.
			respPref.LoadXml(respPrefeitura);

			// BUSCA NA RESPOSTA DA PREFEITURA //
			var nlNumero = respPref.GetElementsByTagName("Numero", "*");
			var nlChaveAcesso = respPref.GetElementsByTagName("CodigoVerificacao", "*");
			var nlIdentificadorRPS = respPref.GetElementsByTagName("IdentificacaoRps");
			var nlDataEmissaoNfse = respPref.GetElementsByTagName("DataEmissao");
			var nlOptanteSimplesNacional = respPref.GetElementsByTagName("OptanteSimplesNacional", "*");

			// DADOS TRATADOS DA NOTA VINDOS DA CONSULTA //
			String numero = nlIdentificadorRPS[0].ChildNodes[0].InnerText;
			// The children of the first IdentificacaoRps are read by position as number, series
			// and type.
			String serie = nlIdentificadorRPS[0].ChildNodes[1].InnerText;
			String tipo = nlIdentificadorRPS[0].ChildNodes[2].InnerText;
			tipo = "1";
			if (tipo == "-4")
			{
				tipo = "2";
			}
			if (tipo == "-5")
			{
				tipo = "3";
			}
			// The first DataEmissao in document order is used for all three dates of the fragment.
			String emissao = nlDataEmissaoNfse[0].InnerText;

            // MONTAR NOTA //
			String compNfse = "";

			// The first Numero in document order is taken as the NFS-e number and kept or
			// normalised according to the company's numeroNotaPrefeitura setting.
			String VERIFICANNFSE = VerificaNumeroNfseParam(cnpj, nlNumero[0].InnerText);
			String RECIBO = "2";

			// A date-only value, such as a 10-character yyyy-MM-dd, gets a midnight time appended
			// so it has the same shape as a full date-time.
			if (emissao.Length < 12)
				emissao += "T00:00:00";



			// The fragment is left open after Competencia; the appends below complete
			// InfDeclaracaoPrestacaoServico and close the whole CompNfse.
			compNfse = "<CompNfse><Nfse><InfNfse><Numero>" + VERIFICANNFSE + "</Numero>" +
																		 "<CodigoVerificacao>" + nlChaveAcesso[0].InnerText + "</CodigoVerificacao><DataEmissao>" + emissao + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numero + "</Numero>" +
																		 "<Serie>" + serie + "</Serie>" + "<Tipo>" + tipo + "</Tipo></IdentificacaoRps>" +
																		 "<DataEmissao>" + emissao + "</DataEmissao> <Status>1</Status></Rps>" +
																		 "<Competencia>" + emissao + "</Competencia>";

			String nfseSN;
			nfseSN = "1";

			// OptanteSimplesNacional defaults to 1 and becomes 2 only when the answer's first
			// value is "0"; any other value, or none, leaves 1.
			if (nlOptanteSimplesNacional != null && nlOptanteSimplesNacional.Count > 0)
			{
				if (nlOptanteSimplesNacional[0].InnerText == "0")
				{
					nfseSN = "2";
				}
			}

			compNfse += "<OptanteSimplesNacional>" + nfseSN + "</OptanteSimplesNacional>";
			// IncentivoFiscal is always written as 2, the value of RECIBO.
			compNfse += "<IncentivoFiscal>" + RECIBO + "</IncentivoFiscal>";
			compNfse += "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

			return compNfse;
		}


		// Retorna data formatada no padrão ISO 8601
		private string FormataData(string data)
		{
			// Normalises a date to yyyy-MM-ddTHH:mm:ss. The first attempt parses with en-US rules,
			// so a slash date is read month first; the second uses the machine's culture. If both
			// fail, the current local time is returned, so this method never throws and an
			// unreadable date silently becomes now.
			try
			{
				data = Convert.ToDateTime(data, new System.Globalization.CultureInfo("en-US")).ToString("yyyy-MM-ddTHH:mm:ss");
			}
			catch (Exception)
			{
				try
				{
					Log.WriteLine("erro FormataData(1)");
					data = Convert.ToDateTime(data).ToString("yyyy-MM-ddTHH:mm:ss");
				}
				catch (Exception)
				{
					Log.WriteLine("erro FormataData(2)");
					data = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
				}
			}

			return data;
		}

		// MONTA COMPLEMENTO DE RETORNO DE CANCELAMENTO
		private string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
		{
			// Composes the cancellation confirmation from the request alone: the normalised NFS-e
			// number passed through the company's numbering setting, the CPF/CNPJ inside a Cnpj
			// element, municipal registration, municipality, CodigoCancelamento 2 and the current
			// local time as DataHora.
			String nro = retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
			var cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			String dataCancel = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

			String VERIFICANNFSE = "";
			VERIFICANNFSE = VerificaNumeroNfseParam(cnpj, nro);

			String strsCancFormatd;
			strsCancFormatd = "<RetCancelamento><NfseCancelamento versao=\"2.04\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + VERIFICANNFSE + "</Numero><CpfCnpj><Cnpj>" + cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataCancel + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";

			return strsCancFormatd;
		}

		// MONTA RETORNO DE MENSAGENS DE ERRO SE NÃO CONSEGUIU CONSULTAR OU EMITIR A NOTA
		private string montaMensagemRetorno(string resposta, string cnpj)
		{
			// DECLARACAO DA ESTRUTURA DE RESPOSTA
			var xmlDocRead = new XmlDocument();
			// Collects entries from Resultado elements, or from MensagemRetorno when there is no
			// Resultado, reading each node's first three children by position as code, message and
			// correction. When nothing is collected, a single code 99 "not found" entry is
			// returned.
			xmlDocRead.LoadXml(resposta);

			var nlMensagemRetorno = xmlDocRead.GetElementsByTagName("Resultado", "*");

			if (nlMensagemRetorno == null || nlMensagemRetorno.Count == 0)
				nlMensagemRetorno = xmlDocRead.GetElementsByTagName("MensagemRetorno", "*");

			String retorno = "";
			String td_codigo, td_mensagem, td_correcao;

			// MONTAR NOTA //
			if (nlMensagemRetorno != null && nlMensagemRetorno.Count > 0)
			{
				foreach (XmlNode xn in nlMensagemRetorno)
				{
					// MENSAGEM //
					td_codigo = xn.ChildNodes.Item(0) != null ? xn.ChildNodes[0].InnerText : "";
					td_mensagem = xn.ChildNodes.Item(1) != null ? xn.ChildNodes[1].InnerText : "";
					td_correcao = xn.ChildNodes.Item(2) != null ? xn.ChildNodes[2].InnerText : "";

					// The defaults are applied in this order, so a node with neither message nor
					// correction gets the default correction text in both fields.
					if (td_correcao.Equals(""))
						td_correcao = "Verificar mensagem de erro e realizar a correção";

					if (td_mensagem.Equals(""))
						td_mensagem = td_correcao;

					if (td_codigo.Equals("L158") || td_codigo.Equals("E179"))
					{
						retorno = retorno + "<MensagemRetorno><Codigo>" + td_codigo + "</Codigo><Mensagem>" + td_mensagem + "</Mensagem><Correcao>" + td_correcao + "</Correcao></MensagemRetorno>";
					}
					else
					{
						retorno = retorno + "<MensagemRetorno><Codigo>" + td_codigo + "</Codigo><Mensagem>" + td_mensagem + "</Mensagem><Correcao>" + td_correcao + "</Correcao></MensagemRetorno>";
					}
				}
			}

			if (retorno.Equals(""))
			{
				retorno = "<MensagemRetorno><Codigo>99</Codigo><Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem><Correcao>Realize nova consulta!</Correcao></MensagemRetorno>";
			}

			return retorno;
		}


		// NUMERO NOTA PREFEITURA
		public static String VerificaNumeroNfseParam(String psCnpj, String psNumeroNfse)
		{
			// Returns the number as received when the company's numeroNotaPrefeitura setting is
			// "s", otherwise its normalised form from retornaNumeroNfse.
			if (CarregaParamNumeroNotaPrefeitura(psCnpj))
			{
				return psNumeroNfse;
			}
			else
			{
				return retornaNumeroNfse(psNumeroNfse);
			}
		}
		/// <summary>
		/// Values longer than 11 characters after Trim lose their first four characters and are
		/// reparsed as long, e.g. "123400000456" gives "456". Shorter values are reparsed to drop
		/// leading zeros, so "000789" gives "789". Non-numeric text comes back unchanged through
		/// the catch, as does null, whose Trim throws inside the try.
		/// </summary>
		public static String retornaNumeroNfse(String numeroNfse)
		{
			try
			{				
				if(numeroNfse.Trim().Length > 11){					
				numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();				
				}
                else
                {
                    if(numeroNfse != null && numeroNfse != "")
                    {
                        numeroNfse = long.Parse(numeroNfse).ToString();
                    }
            }
				return numeroNfse;
			}
			catch
			{
				return numeroNfse;
			}
		}

		/// <summary>
		/// Reads integrador_nfse.xml from the working directory on every call; a missing or
		/// malformed file throws. Each company node's first child is compared with the CPF/CNPJ,
		/// and for a match its later siblings are scanned for numeroNotaPrefeitura, a later one
		/// overriding an earlier one.
		/// </summary>
		public static Boolean CarregaParamNumeroNotaPrefeitura(String cnpj)
		{
			XmlDocument doc = new XmlDocument();
			String numeroNotaP = "";
			doc.Load("integrador_nfse.xml");

			// With a leading XML declaration, FirstChild is that declaration and NextSibling is
			// the root element whose children are iterated as companies.
			XmlNode xpnNumeroNotaPrefeitura = doc.FirstChild.NextSibling; // <empresas>

			foreach (XmlNode empresa in xpnNumeroNotaPrefeitura)
			{
				// The comparison is on the whole inner text of the company's first child, case-
				// and whitespace-sensitive.
				XmlNode primeiroChildem = empresa.FirstChild;
				if (primeiroChildem.InnerText.Equals(cnpj))
				{
					primeiroChildem = primeiroChildem.NextSibling;

					while (primeiroChildem != null)
					{
						if (primeiroChildem.LocalName.Equals("numeroNotaPrefeitura"))
							numeroNotaP = primeiroChildem.InnerText;

						primeiroChildem = primeiroChildem.NextSibling;
					}
				}
			}
			// Only the exact text "s" returns true; "S", "sim" or a missing setting return false.
			return (numeroNotaP.Equals("s") ? true : false);

		}

		/// <summary>
		/// Turns an operation name into lower-camel form without the Request suffix, e.g.
		/// "ConsultarLoteRpsRequest" becomes "consultarLoteRps".
		/// </summary>
		private string formataOperacao(string str)
		{
			str = toCamelCase(str);
			return str.Replace("Request", "");
		}

		/// <summary>
		/// Lower-cases only the first character; an empty string throws at str[0].
		/// </summary>
		private string toCamelCase(string str)
		{
			return char.ToLower(str[0]) + str.Substring(1);
		}

		/// <summary>
		/// Keeps year and month, and sets the day to 1 and the time to midnight.
		/// </summary>
		private DateTime ObterPrimeiroDiaDoMes(DateTime data)
		{
			DateTime dataRetorno = new DateTime(data.Year, data.Month, 1);
			return dataRetorno;
		}
		// TRATA STRING PARA RETIRAR O PREFIXO E OS ZEROS À ESQUERDA
		private string FormataNumero(string psnumero) 
		{
			// Values of up to 9 characters pass through unchanged. Longer ones lose their first
			// four characters and any leading zeros, e.g. "123400000456" becomes "456", and a
			// value that is all zeros after the prefix becomes an empty string.
			string numeroConvertido;

			if (psnumero.Length <= 9)
				numeroConvertido = psnumero;
			else
			{
				var numeroRetorno = psnumero.Substring(4);
				numeroConvertido = numeroRetorno.TrimStart(new Char[] { '0' });
			}

			return numeroConvertido;
		}
	}
}
