/*
 * Adapts requests and replies between the generic NFS-e types in nfsetipos and the Manaus schema
 * types in nfse_manaus. Each public operation converts the request and serializes it with
 * XmlSerializer. Sends are signed, and every request is validated against nfse_manaus.xsd. The
 * request goes out through a production or homologation SOAP proxy chosen by Ambiente, or as a raw
 * HTTP POST. The reply is deserialized, converted back and returned as XML text through the ref
 * parameter. Sending a lot writes the first RPS's number, series and type to
 * lotes\<CNPJ>\<protocol>; a lot query answered with E403 reads that file back and queries by RPS.
 */
using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Web.Services.Protocols;
using nfsetipos;
using nfsecomum;
using nfse_manaus;


namespace plugins
{
	/// <summary>
	/// Implements IPluginSolucao. The public Beltaro* methods are the entry points, and the
	/// Converte* methods do the field-by-field mapping between the two type families. Instances
	/// carry state between calls in protocolo and gsNumeroNota, and the send and lot-query paths
	/// also share state through files on disk.
	/// </summary>
	public class plugin_manaus : IPluginSolucao
	{
	    /// <summary>
	    /// Returned by Versao as the plugin version; VERSAO below is only written into the log line
	    /// at the start of each operation.
	    /// </summary>
	    const string VERSAONOVA = "8";
        const string VERSAO = "v8 06/07/2020";
        const string NAMESPACE = "";

        /// <summary>
        /// Header passed as the first argument of every proxy Execute call, alongside the request
        /// XML; MontaSoap embeds the same header text, already escaped, for the raw HTTP path.
        /// </summary>
        const string CABECALHO = "<cabecalho versao=\"201001\"><versaoDados>V2010</versaoDados></cabecalho>";
        /// <summary>
        /// Holds the note number last copied by ConverteNfse or ConverteCancelarNfseResposta; each
        /// later conversion on this instance overwrites it.
        /// </summary>
        private string gsNumeroNota = "";
        /// <summary>
        /// Set from the Protocolo item of a send reply in ConverteEnviarLoteRpsResposta and used
        /// there as the file name under which the RPS identification is stored.
        /// </summary>
        private string protocolo;


        /// <summary>
        /// Reports VERSAONOVA through the ref parameter.
        /// </summary>
        public void Versao(ref string versao)
		{
			// versao do PLUGIN 
			versao = VERSAONOVA;
		}

	    /// <summary>
	    /// Gives the base endpoints only; the send and query methods append a service path such as
	    /// /arecepcionarloterps to whichever base the caller passes in.
	    /// </summary>
	    public void RetornaURLs(ref string producao, ref string homologacao)
		{
			producao = "https://nfse-prd.manaus.am.gov.br/nfse/servlet";
			homologacao = "https://nfsev-prd.manaus.am.gov.br/nfsev/servlet";
		}

        /// <summary>
        /// Server certificate callback installed on ServicePointManager by the production branches.
        /// It logs the certificate name and accepts the connection only when the TLS stack reported
        /// no policy error, so a name mismatch or a broken chain aborts the request.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Asynchronous lot send: converts and serializes the lot, signs it when a certificate is
        /// given, validates it, transmits it and converts the acknowledgement. The acknowledgement
        /// carries a protocol rather than notes. ConverteEnviarLoteRpsResposta stores the first
        /// RPS's identification under that protocol, so BeltaroConsultarLoteRps can later fall back
        /// to a query by RPS.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
		{
            Log.WriteLine("plugin_manaus BeltaroEnviarLoteRps " + VERSAO);

            // Builds the Manaus lot. The ids it sets, "lote" + Id on LoteRps and "R" + Id on each
            // InfRps, are the id attributes the two signing calls below look up.
            nfse_manaus.EnviarLoteRpsEnvio envioConvertidoManaus = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio,
                envio);
            // 512000 is only the initial capacity of the memory stream; it grows if the serialized
            // lot is larger.
            Stream ms = new MemoryStream(512000);
            XmlSerializer xSer =
                new XmlSerializer(typeof(nfse_manaus.EnviarLoteRpsEnvio));

            xSer.Serialize(ms, envioConvertidoManaus);

            // Rewinds before reading because Serialize leaves the position at the end of the
            // stream; the whole buffer is then decoded as UTF-8 text.
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, (int) ms.Length);
            string xml = (System.Text.Encoding.UTF8).GetString(buffer);

            // Removes the xsi and xsd namespace declarations that XmlSerializer adds to the root
            // by default, so they are neither signed nor sent. The match is on this exact text, so
            // the declarations in any other order or spacing would stay in.
            xml = xml.Replace(
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"",
                "");

            Log.WriteLine("ENVIO convertido\r\n" + xml);

            // The text is reloaded into an XmlDocument because signing and schema validation work
            // on the DOM; doc.OuterXml afterwards becomes the text actually sent.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Without a certificate, signing is skipped and the lot is validated and sent
            // unsigned.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version.ToString());
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                // Each InfRps is signed before the lot. If the RPS signatures are placed inside
                // the lot, reversing the order would change the lot's content after its signature
                // was computed.
                AssinadorXml.AssinaXML(certificado, "InfRps", "id", null, ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "id", null, ref doc);
            }

            xml = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + xml);

            // Validation runs on the signed document, so the schema check covers exactly what is
            // transmitted.
            ValidadorXml.ValidaXML("", "nfse_manaus.xsd", doc);

            string respostaManaus = "";

            // Per-CNPJ settings come from the configurator: Timeout is read as seconds and
            // EnvioWsdl picks the transport. A missing or non-numeric Timeout makes TryParse fail
            // and leaves timeout at 0, which keeps the proxy default.
            string sTimeout = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "Timeout").Trim();
            int timeout = 0;
            Int32.TryParse(sTimeout, out timeout);

            // Only the value "nao", in any letter case, selects Transmite, a hand-built SOAP POST;
            // any other value uses the generated proxy classes.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "EnvioWsdl").ToLower() == "nao")
                respostaManaus = Transmite(url, xml, timeout);
            else
            {
                // Ambiente "p" selects the production proxy class; every other value, including an
                // empty one, falls through to the homologation proxy.
                if (envio.Ambiente.Equals("p"))
                {
                    proxy_produ_recepcionarLoteRps.RecepcionarLoteRPS rec = new proxy_produ_recepcionarLoteRps.RecepcionarLoteRPS();

                    rec.Url = url + "/arecepcionarloterps";
                    // These ServicePointManager settings are process-wide. They turn off the
                    // Expect: 100-continue handshake, force TLS 1.2 and install ValidaCertificado.
                    // They apply to every later request in the process, including homologation
                    // calls made after a production one.
                    System.Net.ServicePointManager.Expect100Continue = false;
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

                    // The client certificate is attached only when the URL starts with lowercase
                    // "https"; a plain http or upper-case scheme sends none.
                    if (url.StartsWith("https"))
                    {
                        rec.ClientCertificates.Add(certificado);
                    }

                    // Timeouts of 100 or less are ignored; larger values are seconds turned into
                    // milliseconds, e.g. Timeout=300 gives rec.Timeout 300000.
                    if (timeout > 100)
                    {
                        int timeOld = rec.Timeout;
                        rec.Timeout = timeout * 1000;
                        Log.WriteLine("Timeout alterado de " + timeOld + " para: " + rec.Timeout);
                    }

                    respostaManaus = rec.Execute(CABECALHO, xml);
                }
                else
                {
                    // The homologation call mirrors production but does not touch
                    // ServicePointManager, so it runs with whatever process-wide settings are
                    // already in place.
                    proxy_hom_recepcionarLoteRps.RecepcionarLoteRPS rec =
                        new proxy_hom_recepcionarLoteRps.RecepcionarLoteRPS();

                    rec.Url = url + "/arecepcionarloterps";


                    if (url.StartsWith("https"))
                    {
                        rec.ClientCertificates.Add(certificado);
                    }

                    if (timeout > 100)
                    {
                        int timeOld = rec.Timeout;
                        rec.Timeout = timeout * 1000;
                        Log.WriteLine("Timeout alterado de " + timeOld + " para: " + rec.Timeout);
                    }

                    respostaManaus = rec.Execute(CABECALHO, xml);
                }
            }

            // DadosArquivo takes the RPS number, series and type from the first RPS of the lot
            // only. These are what ConverteEnviarLoteRpsResposta writes under the returned
            // protocol, so a lot with several RPS is later recovered through its first one.
            DadosArquivo dadosArquivo = new DadosArquivo();
            dadosArquivo.cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dadosArquivo.numeroRps =
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            dadosArquivo.serieRps =
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
            dadosArquivo.tipoRps =
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString();
            dadosArquivo.url = url;
            dadosArquivo.certificado = certificado;

            Log.WriteLine("RESPOSTA\r\n" + respostaManaus);

            // The reply string is encoded as UTF-8 into a fresh stream and rewound so
            // XmlSerializer reads it from the start.
            ms = new MemoryStream(512000);
            byte[] dat = (System.Text.Encoding.UTF8).GetBytes(respostaManaus);
            ms.Write(dat, 0, dat.Length);
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            XmlSerializer xRSer =
                new XmlSerializer(typeof(nfse_manaus.EnviarLoteRpsResposta));

            // XmlSerializer throws InvalidOperationException when the reply's root element or
            // structure does not match EnviarLoteRpsResposta, so such a reply ends the send with
            // an exception.
            nfse_manaus.EnviarLoteRpsResposta respostaEncontradaManaus =
                (nfse_manaus.EnviarLoteRpsResposta) xRSer.Deserialize(ms);

            // Converting the reply also writes the RPS file when the reply contains a protocol, so
            // this call has a file-system side effect.
            nfsetipos.EnviarLoteRpsResposta respostaConvertidaManaus = ConverteEnviarLoteRpsResposta(dadosArquivo,
                respostaEncontradaManaus);


            // ====================================
            // Converte a resposta efetiva em string para retorno
            //
            ms = new MemoryStream(512000);

            XmlSerializer xSerRetorno =
                new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));

            // The generic reply is serialized back to text because callers receive the answer only
            // through the ref string.
            xSerRetorno.Serialize(ms, respostaConvertidaManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            dat = new byte[ms.Length];
            ms.Read(dat, 0, (int) ms.Length);
            resposta = (System.Text.Encoding.UTF8).GetString(dat);
        }

        /// <summary>
        /// Synchronous lot send: the serialized lot is renamed to the synchronous root element,
        /// signed, validated and sent through the proxy. The reply is first searched for a note
        /// list or message lists, then read as a lot-query answer.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado,
            int tentativas, int intervalo, ref string resposta)
		{
            Log.WriteLine("plugin_manaus BeltaroEnviarLoteRpsSincrono " + VERSAO);

            nfse_manaus.EnviarLoteRpsEnvio envioConvertidoManaus = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio,
                envio);
            Stream ms = new MemoryStream(512000);
            XmlSerializer xSer =
                new XmlSerializer(typeof(nfse_manaus.EnviarLoteRpsEnvio));

            xSer.Serialize(ms, envioConvertidoManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, (int) ms.Length);
            string xml = (System.Text.Encoding.UTF8).GetString(buffer);
            // Replace changes every occurrence of the text, so both the opening and closing root
            // tags become EnviarLoteRpsSincronoEnvio. Unlike the asynchronous path, the xsi and
            // xsd declarations are left in.
            xml = xml.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");


            Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Signing here does not depend on a certificate being given, unlike the asynchronous
            // send, where a null certificate skips it.
            AssinadorXml.AssinaXML(certificado, "InfRps", "id", null, ref doc);
            AssinadorXml.AssinaXML(certificado, "LoteRps", "id", null, ref doc);


            xml = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + xml);
            ValidadorXml.ValidaXML("", "nfse_manaus.xsd", doc);



            string respostaManaus = "";


            if (envio.Ambiente.Equals("p"))
            {
                proxy_produ_recepcionarLoteRps.RecepcionarLoteRPS rec =
                    new proxy_produ_recepcionarLoteRps.RecepcionarLoteRPS();

                // The URL is used as given, with no service path appended as in the other
                // operations, so the caller must pass the full endpoint.
                rec.Url = url ?? "";
                if (url.StartsWith("https")) rec.ClientCertificates.Add(certificado);

                respostaManaus = rec.Execute(CABECALHO, xml);
            }
            else
            {

                proxy_hom_recepcionarLoteRps.RecepcionarLoteRPS rec = new proxy_hom_recepcionarLoteRps.RecepcionarLoteRPS();

                rec.Url = url ?? "";
                if (url.StartsWith("https")) rec.ClientCertificates.Add(certificado);

                respostaManaus = rec.Execute(CABECALHO, xml);
            }

            Log.WriteLine("RESPOSTA\r\n" + respostaManaus);



            // From here on doc holds the service's answer.
            doc.LoadXml(respostaManaus);
            // Elements are matched by local name in any namespace. A non-empty ListaNfse yields
            // Situacao 4. Otherwise a non-empty ListaMensagemRetorno or ListaMensagemRetornoLote
            // yields Situacao 3. Each is wrapped in a bare ConsultarLoteRpsResposta.
            XmlNodeList nfseRetorno = doc.GetElementsByTagName("ListaNfse", "*");
            if (nfseRetorno != null && nfseRetorno.Count > 0 && nfseRetorno[0].HasChildNodes)
            {
                //Monta a resposta da geracao da NFSe que sera utilizado.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"\"><Situacao>4</Situacao>" + nfseRetorno[0].OuterXml + "</ConsultarLoteRpsResposta>";
            }
            else
            {

                XmlNodeList listaMensagemRetorno = doc.GetElementsByTagName("ListaMensagemRetorno", "*");
                if (listaMensagemRetorno != null && listaMensagemRetorno.Count > 0 && listaMensagemRetorno[0].HasChildNodes)
                {
                    //Monta a resposta da geracao da NFSe que sera utilizado.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"\"><Situacao>3</Situacao>" + listaMensagemRetorno[0].OuterXml + "</ConsultarLoteRpsResposta>";
                }
                else
                {
                    // Only this lot-level message branch ends the method at once; in the other
                    // cases execution continues to the typed conversion below, which assigns
                    // resposta again.
                    XmlNodeList listaMensagemRetornoLote = doc.GetElementsByTagName("ListaMensagemRetornoLote", "*");
                    if (listaMensagemRetornoLote != null && listaMensagemRetornoLote.Count > 0 && listaMensagemRetornoLote[0].HasChildNodes)
                    {
                        //Monta a resposta da geracao da NFSe que sera utilizado.
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"\"><Situacao>3</Situacao>" + listaMensagemRetornoLote[0].OuterXml + "</ConsultarLoteRpsResposta>";
                        return;
                    }
                }
            }



            DadosArquivo dadosArquivo = new DadosArquivo();
            dadosArquivo.cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dadosArquivo.numeroRps =
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            dadosArquivo.serieRps =
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
            dadosArquivo.tipoRps =
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString();

            // Converte a resposta encontrada do webservice da cidade
            ms = new MemoryStream(512000);
            byte[] dat = (System.Text.Encoding.UTF8).GetBytes(respostaManaus);
            ms.Write(dat, 0, dat.Length);
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            // The reply is read with the lot-query reply type and converted by
            // ConverteConsultarLoteRpsResposta, so the caller gets the same shape as from
            // BeltaroConsultarLoteRps.
            XmlSerializer xRSer =
                new XmlSerializer(typeof(nfse_manaus.ConsultarLoteRpsResposta));

            nfse_manaus.ConsultarLoteRpsResposta respostaEncontradaManaus =
                (nfse_manaus.ConsultarLoteRpsResposta)xRSer.Deserialize(ms);

            nfsetipos.ConsultarLoteRpsResposta respostaConvertidaManaus = ConverteConsultarLoteRpsResposta(respostaEncontradaManaus);


            // ====================================
            // Converte a resposta efetiva em string para retorno
            //
            ms = new MemoryStream(512000);

            XmlSerializer xSerRetorno =
                new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));

            xSerRetorno.Serialize(ms, respostaConvertidaManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            dat = new byte[ms.Length];
            ms.Read(dat, 0, (int)ms.Length);
            resposta = (System.Text.Encoding.UTF8).GetString(dat);
        }

        /// <summary>
        /// Queries a lot by protocol; the request is validated but not signed. A converted answer
        /// may be a message list whose first code is E403. In that case the method looks for the
        /// file the send path wrote under lotes\&lt;CNPJ&gt;\&lt;protocol&gt;. If the file exists,
        /// the answer is replaced by the result of a query by RPS.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado,
            ref string resposta)
		{
            Log.WriteLine("plugin_manaus BeltaroConsultarLoteRps " + VERSAO);

            nfse_manaus.ConsultarLoteRpsEnvio envioConvertidoManaus = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
            Stream ms = new MemoryStream(512000);
            XmlSerializer xSer =
                new XmlSerializer(typeof(nfse_manaus.ConsultarLoteRpsEnvio));

            xSer.Serialize(ms, envioConvertidoManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, (int)ms.Length);
            string xml = (System.Text.Encoding.UTF8).GetString(buffer);


            Log.WriteLine("ENVIO convertido\r\n" + xml);


            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);


            ValidadorXml.ValidaXML("", "nfse_manaus.xsd", doc);



            string respostaManaus = "";


            if (envio.Ambiente.Equals("p"))
            {
                proxy_produ_consultarLoteRps.ConsultarLoteRps rec =
                    new proxy_produ_consultarLoteRps.ConsultarLoteRps();

                // Each operation appends its own service path to the base URL given by the caller.
                rec.Url = url + "/aconsultarloterps";
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;


                if (url.StartsWith("https"))
                {
                    rec.ClientCertificates.Add(certificado);
                }

                respostaManaus = rec.Execute(CABECALHO, xml);
            }
            else
            {
                proxy_hom_consultarLoteRps.ConsultarLoteRps rec =
                    new proxy_hom_consultarLoteRps.ConsultarLoteRps();

                rec.Url = url + "/aconsultarloterps";

                if (url.StartsWith("https"))
                {
                    rec.ClientCertificates.Add(certificado);
                }

                respostaManaus = rec.Execute(CABECALHO, xml);
            }

            Log.WriteLine("RESPOSTA\r\n" + respostaManaus);
            // Two exact fragments are removed before deserialization: a CodigoCnae holding
            // asterisks and an empty Complemento. Any other spelling of them reaches XmlSerializer
            // unchanged. The reply is logged before and after, so both forms appear in the log.
            respostaManaus = respostaManaus.Replace("<CodigoCnae>*******</CodigoCnae>", "");
            respostaManaus = respostaManaus.Replace("<Complemento/>", "");
            Log.WriteLine("RESPOSTA\r\n" + respostaManaus);

            ms = new MemoryStream(512000);
            byte[] dat = (System.Text.Encoding.UTF8).GetBytes(respostaManaus);
            ms.Write(dat, 0, dat.Length);
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            XmlSerializer xRSer =
                new XmlSerializer(typeof(nfse_manaus.ConsultarLoteRpsResposta));

            nfse_manaus.ConsultarLoteRpsResposta respostaEncontradaManaus =
                (nfse_manaus.ConsultarLoteRpsResposta)xRSer.Deserialize(ms);

            nfsetipos.ConsultarLoteRpsResposta respostaConvertidaManaus = ConverteConsultarLoteRpsResposta(respostaEncontradaManaus);


            // ====================================
            // Converte a resposta efetiva em string para retorno
            //
            ms = new MemoryStream(512000);

            XmlSerializer xSerRetorno =
                new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));

            xSerRetorno.Serialize(ms, respostaConvertidaManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            dat = new byte[ms.Length];
            ms.Read(dat, 0, (int)ms.Length);
            resposta = (System.Text.Encoding.UTF8).GetString(dat);

            // The fallback depends on the first message's code only; any other code, or a note
            // list, keeps the converted answer already placed in resposta.
            if (respostaConvertidaManaus.Item.GetType() == typeof(nfsetipos.ListaMensagemRetorno) && ((nfsetipos.ListaMensagemRetorno)respostaConvertidaManaus.Item).MensagemRetorno[0].Codigo == "E403")
            {
                // A relative path, resolved against the process's current directory, built the
                // same way as in ConverteEnviarLoteRpsResposta: a folder named after the
                // provider's CPF/CNPJ and a file named after the protocol.
                string pasta = "lotes\\" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }
                pasta = pasta + "\\" + envio.ConsultarLoteRpsEnvio.Protocolo;

                // Without the file, the converted E403 answer is returned as it is.
                if (File.Exists(pasta))
                {
                    Log.WriteLine("Consulta por RPS, devido ao retorno E403 na ConsultaLote");

                    StreamReader sr = new StreamReader(pasta);

                    DadosArquivo dadosArquivo = new DadosArquivo();
                    dadosArquivo.cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                    dadosArquivo.protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;

                    // The three lines are read in the order they were written: number, series,
                    // type. A missing line gives null, and a non-numeric type line makes
                    // sbyte.Parse in enviaConsultaRps throw.
                    dadosArquivo.numeroRps = sr.ReadLine();
                    dadosArquivo.serieRps = sr.ReadLine();
                    dadosArquivo.tipoRps = sr.ReadLine();
                    dadosArquivo.url = url;
                    dadosArquivo.certificado = certificado;

                    sr.Close();

                    // The query-by-RPS result, reshaped by enviaConsultaRps, replaces the lot
                    // answer already in resposta.
                    resposta = enviaConsultaRps(dadosArquivo, envio);
                }
            }
        }

        /// <summary>
        /// Queries a note by RPS identification. The reply is deserialized into the Manaus type,
        /// but the text returned to the caller is built from the raw reply by the string overload
        /// of ConverteConsultarNfseRpsResposta.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado,
            ref string resposta)
		{
            Log.WriteLine("plugin_manaus BeltaroConsultarNfseRps " + VERSAO);

            nfse_manaus.ConsultarNfseRpsEnvio envioConvertidoManaus = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);
            Stream ms = new MemoryStream(512000);
            XmlSerializer xSer =
                new XmlSerializer(typeof(nfse_manaus.ConsultarNfseRpsEnvio));

            xSer.Serialize(ms, envioConvertidoManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, (int)ms.Length);
            string xml = (System.Text.Encoding.UTF8).GetString(buffer);


            Log.WriteLine("ENVIO convertido\r\n" + xml);


            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);


            ValidadorXml.ValidaXML("", "nfse_manaus.xsd", doc);



            string respostaManaus = "";


            if (envio.Ambiente.Equals("p"))
            {
                proxy_produ_consultarRps.ConsultarNfsePorRps rec =
                    new proxy_produ_consultarRps.ConsultarNfsePorRps();

                rec.Url = url + "/aconsultarnfseporrps";
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;


                if (url.StartsWith("https"))
                {
                    rec.ClientCertificates.Add(certificado);
                }

                respostaManaus = rec.Execute(CABECALHO, xml);
            }
            else
            {
                proxy_hom_consultarRps.ConsultarNfsePorRps rec =
                    new proxy_hom_consultarRps.ConsultarNfsePorRps();


                rec.Url = url + "/aconsultarnfseporrps";

                if (url.StartsWith("https"))
                {
                    rec.ClientCertificates.Add(certificado);
                }

                respostaManaus = rec.Execute(CABECALHO, xml);
            }

            Log.WriteLine("RESPOSTA\r\n" + respostaManaus);

            ms = new MemoryStream(512000);
            byte[] dat = (System.Text.Encoding.UTF8).GetBytes(respostaManaus);
            ms.Write(dat, 0, dat.Length);
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            XmlSerializer xRSer =
                new XmlSerializer(typeof(nfse_manaus.ConsultarNfseRpsResposta));

            nfse_manaus.ConsultarNfseRpsResposta respostaEncontradaManaus =
                (nfse_manaus.ConsultarNfseRpsResposta)xRSer.Deserialize(ms);

            resposta = ConverteConsultarNfseRpsResposta(respostaManaus);

            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Queries a note by number. Only the initial number of the generic range is sent, and of a
        /// returned note list only the first note is converted by ConverteConsultarNfseResposta.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado,
            ref string resposta)
		{
            Log.WriteLine("plugin_manaus BeltaroConsultarNfse " + VERSAO);

            nfse_manaus.ConsultarNfseEnvio envioConvertidoManaus = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);
            Stream ms = new MemoryStream(512000);
            XmlSerializer xSer =
                new XmlSerializer(typeof(nfse_manaus.ConsultarNfseEnvio));

            xSer.Serialize(ms, envioConvertidoManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, (int)ms.Length);
            string xml = (System.Text.Encoding.UTF8).GetString(buffer);

            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            ValidadorXml.ValidaXML("", "nfse_manaus.xsd", doc);

            string respostaManaus = "";


            if (envio.Ambiente.Equals("p"))
            {
                proxy_produ_consultarNfse.ConsultarNfse rec =
                    new proxy_produ_consultarNfse.ConsultarNfse();

                rec.Url = url + "/aconsultarnfse";
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;


                if (url.StartsWith("https"))
                {
                    rec.ClientCertificates.Add(certificado);
                }

                respostaManaus = rec.Execute(CABECALHO, xml);
            }
            else
            {
                proxy_hom_consultarNfse.ConsultarNfse rec =
                    new proxy_hom_consultarNfse.ConsultarNfse();

                rec.Url = url + "/aconsultarnfse";

                if (url.StartsWith("https"))
                {
                    rec.ClientCertificates.Add(certificado);
                }

                respostaManaus = rec.Execute(CABECALHO, xml);
            }
            
            Log.WriteLine("RESPOSTA\r\n" + respostaManaus);

            ms = new MemoryStream(512000);
            byte[] dat = (System.Text.Encoding.UTF8).GetBytes(respostaManaus);
            ms.Write(dat, 0, dat.Length);
            ms.Seek(0, System.IO.SeekOrigin.Begin);

            XmlSerializer xRSer =
                new XmlSerializer(typeof(nfse_manaus.ConsultarNfseResposta));

            nfse_manaus.ConsultarNfseResposta respostaEncontradaManaus =
                (nfse_manaus.ConsultarNfseResposta)xRSer.Deserialize(ms);

            nfsetipos.ConsultarNfseFaixaResposta respostaConvertidaManaus = ConverteConsultarNfseResposta(respostaEncontradaManaus);
            

            // ====================================
            // Converte a resposta efetiva em string para retorno
            //
            ms = new MemoryStream(512000);

            XmlSerializer xSerRetorno =
                new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));

            xSerRetorno.Serialize(ms, respostaConvertidaManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            dat = new byte[ms.Length];
            ms.Read(dat, 0, (int)ms.Length);
            resposta = (System.Text.Encoding.UTF8).GetString(dat);
            Log.WriteLine("RESPOSTA convertida\r\n" + respostaManaus);
        }

        /// <summary>
        /// Cancellation is answered by Rotinas.OperacaoNaoImplementada; this method builds no
        /// request and sends nothing to the service.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }


        /// <summary>
        /// Builds a lot-situation query from the lot-query request and returns the raw reply text
        /// without conversion. It uses the production proxy whatever Ambiente holds and does not
        /// set ServicePointManager itself.
        /// </summary>
        private void ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("ConsultarSituacaoLoteRps " + VERSAO);

            nfse_manaus.ConsultarSituacaoLoteRpsEnvio envioConvertidoManaus = new nfse_manaus.ConsultarSituacaoLoteRpsEnvio();
            envioConvertidoManaus.Prestador = new nfse_manaus.tcIdentificacaoPrestador();
            envioConvertidoManaus.Prestador.Cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            envioConvertidoManaus.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            envioConvertidoManaus.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;


            Stream ms = new MemoryStream(512000);
            XmlSerializer xSer =
                new XmlSerializer(typeof(nfse_manaus.ConsultarSituacaoLoteRpsEnvio));

            xSer.Serialize(ms, envioConvertidoManaus);

            ms.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, (int)ms.Length);
            string xml = (System.Text.Encoding.UTF8).GetString(buffer);

            Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + xml);

            proxy_produ_consultarSituacaoLoteRps.ConsultarSituacaoLoteRps rec = new proxy_produ_consultarSituacaoLoteRps.ConsultarSituacaoLoteRps();
            rec.Url = url + "/aconsultarsituacaoloterps";

            if (url.StartsWith("https"))
                rec.ClientCertificates.Add(certificado);

            resposta = rec.Execute(CABECALHO, xml);


            Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + resposta);
        }



        /// <summary>
        /// Maps a generic lot into the Manaus schema. ListaRps is sized by QuantidadeRps and filled
        /// by index, so orig.LoteRps.ListaRps must hold at least that many entries; any entries
        /// beyond QuantidadeRps are not copied.
        /// </summary>
        public nfse_manaus.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig,
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            nfse_manaus.EnviarLoteRpsEnvio dest = new nfse_manaus.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_manaus.tcLoteRps();
            dest.LoteRps.id = "lote" + orig.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;

            dest.LoteRps.ListaRps = new nfse_manaus.tcRps[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_manaus.tcRps();
                dest.LoteRps.ListaRps[i].InfRps = new nfse_manaus.tcInfRps();

                nfse_manaus.tcInfRps destTc = dest.LoteRps.ListaRps[i].InfRps;
                nfsetipos.tcInfRps origrps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origNota =  orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                destTc.Servico = new nfse_manaus.tcDadosServico();
                nfse_manaus.tcDadosServico destServico = destTc.Servico;

                nfsetipos.tcDadosServico origservico = origNota.Servico;
                
                destTc.id = "R" + origrps.Id;
                destTc.IdentificacaoRps = new nfse_manaus.tcIdentificacaoRps();
                destTc.IdentificacaoRps.Numero = origrps.IdentificacaoRps.Numero;
                destTc.IdentificacaoRps.Serie = origrps.IdentificacaoRps.Serie;
                destTc.IdentificacaoRps.Tipo = origrps.IdentificacaoRps.Tipo;

                destTc.DataEmissao = origrps.DataEmissao;

                // ExigibilidadeISS is mapped onto NaturezaOperacao: 1 and 4 give 1, 2 and 3 give
                // 3, and 5, 6 and 7 give 4, 5 and 6. Any other value leaves NaturezaOperacao at
                // its default.
                switch (origservico.ExigibilidadeISS)
                {
                    case 1:
                    case 4:
                        destTc.NaturezaOperacao = 1;
                        break;
                    case 2:
                    case 3:
                        destTc.NaturezaOperacao = 3;
                        break;
                    case 5:
                        destTc.NaturezaOperacao = 4;
                        break;
                    case 6:
                        destTc.NaturezaOperacao = 5;
                        break;
                    case 7:
                        destTc.NaturezaOperacao = 6;
                        break;
                }

                // The special tax regime is never sent, because its Specified flag is forced false
                // whatever the generic request holds.
                destTc.RegimeEspecialTributacaoSpecified = false;
                destTc.OptanteSimplesNacional = origNota.OptanteSimplesNacional;
                destTc.IncentivadorCultural = origNota.IncentivoFiscal;
                destTc.Status = origrps.Status;

                // A replaced RPS is copied only when present; otherwise RpsSubstituido stays null
                // and is left out of the XML.
                if (origrps.RpsSubstituido != null)
                {
                    destTc.RpsSubstituido = new nfse_manaus.tcIdentificacaoRps();
                    destTc.RpsSubstituido.Numero = origrps.RpsSubstituido.Numero;
                    destTc.RpsSubstituido.Serie = origrps.RpsSubstituido.Serie;
                    destTc.RpsSubstituido.Tipo = origrps.RpsSubstituido.Tipo;
                }

                destServico.Valores = new nfse_manaus.tcValores();
                nfse_manaus.tcValores destValores = destServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico origvalor = origservico.Valores;



                destValores.ValorDeducoes = origvalor.ValorDeducoes;
                destValores.ValorDeducoesSpecified = origvalor.ValorDeducoesSpecified;

                destValores.ValorPis = origvalor.ValorPis;
                destValores.ValorPisSpecified = origvalor.ValorPisSpecified;

                destValores.ValorCofins = origvalor.ValorCofins;
                destValores.ValorCofinsSpecified = origvalor.ValorCofinsSpecified;

                destValores.ValorInss = origvalor.ValorInss;
                destValores.ValorInssSpecified = origvalor.ValorInssSpecified;

                destValores.ValorIr = origvalor.ValorIr;
                destValores.ValorIrSpecified = origvalor.ValorIrSpecified;

                destValores.ValorCsll = origvalor.ValorCsll;
                destValores.ValorCsllSpecified = origvalor.ValorCsllSpecified;

                // IssRetido is read from the service data, not from the values block, and stored
                // on the Manaus values block.
                destServico.Valores.IssRetido = origservico.IssRetido;
                destValores.ValorIss = origvalor.ValorIss;
                destValores.ValorIssSpecified = origvalor.ValorIssSpecified;

                destValores.OutrasRetencoes = origvalor.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origvalor.OutrasRetencoesSpecified;

                // BaseCalculo is derived rather than copied: ValorServicos minus deductions and
                // minus the unconditional discount, each subtracted only when specified. Example:
                // 1000 with deductions 100 and discount 50 gives 850.
                destValores.ValorServicos = origvalor.ValorServicos;
                destValores.BaseCalculoSpecified = true;
                destValores.BaseCalculo = origvalor.ValorServicos;
                if (origvalor.ValorDeducoesSpecified)
                {
                    destValores.BaseCalculo = destValores.BaseCalculo - origvalor.ValorDeducoes;
                }

                if (origvalor.DescontoIncondicionadoSpecified)
                {
                    destValores.BaseCalculo = destValores.BaseCalculo - origvalor.DescontoIncondicionado;
                }

                // The rate is divided by 100, so the generic value is a percentage: 5 becomes
                // 0.05.
                destValores.Aliquota = origvalor.Aliquota / 100;
                destValores.AliquotaSpecified = origvalor.AliquotaSpecified;

                // 13/05/2020 Apesar de ser opcional, o retorna exige estes campos.
                destValores.ValorIssRetidoSpecified = true;
                // ValorIssRetido is filled from ValorIss regardless of the IssRetido flag.
                destValores.ValorIssRetido = destValores.ValorIss;


                destValores.ValorLiquidoNfseSpecified = true;
                // ValorLiquidoNfse starts from ValorServicos minus ValorIssRetido and then
                // subtracts each specified retention and both discounts. Example: services 1000,
                // ISS 50, PIS 6.50 and an unconditional discount of 20 give 1000 - 50 - 6.50 - 20
                // = 923.50.
                destValores.ValorLiquidoNfse = origvalor.ValorServicos - destValores.ValorIssRetido;

                if (origvalor.ValorPisSpecified) destValores.ValorLiquidoNfse -= origvalor.ValorPis;
                if (origvalor.ValorCofinsSpecified) destValores.ValorLiquidoNfse -= origvalor.ValorCofins;
                if (origvalor.ValorInssSpecified) destValores.ValorLiquidoNfse -= origvalor.ValorInss;
                if (origvalor.ValorIrSpecified) destValores.ValorLiquidoNfse -= origvalor.ValorIr;
                if (origvalor.ValorCsllSpecified) destValores.ValorLiquidoNfse -= origvalor.ValorCsll;
                if (origvalor.OutrasRetencoesSpecified) destValores.ValorLiquidoNfse -= origvalor.OutrasRetencoes;
                if (origvalor.DescontoIncondicionadoSpecified) destValores.ValorLiquidoNfse -= origvalor.DescontoIncondicionado;
                if (origvalor.DescontoCondicionadoSpecified) destValores.ValorLiquidoNfse -= origvalor.DescontoCondicionado;
                destValores.DescontoCondicionado = origvalor.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origvalor.DescontoCondicionadoSpecified;

                destValores.DescontoIncondicionado = origvalor.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origvalor.DescontoIncondicionadoSpecified;


                // Dots are removed from the service list item, so "14.01" is sent as "1401".
                destServico.ItemListaServico = origservico.ItemListaServico.Replace(".", "");
                destServico.CodigoCnaeSpecified = origservico.CodigoCnaeSpecified;
                destServico.CodigoCnae = origservico.CodigoCnae;
                destServico.CodigoTributacaoMunicipio = origservico.CodigoTributacaoMunicipio;
                destServico.Discriminacao = origservico.Discriminacao;
                destServico.CodigoMunicipio = origservico.CodigoMunicipio;

                destTc.Prestador = new nfse_manaus.tcIdentificacaoPrestador();
                destTc.Prestador.Cnpj = origNota.Prestador.CpfCnpj.Item;
                destTc.Prestador.InscricaoMunicipal = origNota.Prestador.InscricaoMunicipal;

                // The taker block is optional. Without a Tomador the RPS is sent without one;
                // inside it, identification, address and contact are each copied only when
                // present.
                if (origNota.Tomador != null)
                {
                    destTc.Tomador = new nfse_manaus.tcDadosTomador();
                    nfse_manaus.tcDadosTomador destTom = destTc.Tomador;
                    nfsetipos.tcDadosTomador origTom = origNota.Tomador;

                    if (origTom.IdentificacaoTomador != null)
                    {
                        destTom.IdentificacaoTomador = new nfse_manaus.tcIdentificacaoTomador();

                        if (origTom.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTom.IdentificacaoTomador.CpfCnpj = new nfse_manaus.tcCpfCnpj();
                            // Any CPF/CNPJ choice other than Cnpj maps to Cpf.
                            destTom.IdentificacaoTomador.CpfCnpj.ItemElementName = (origTom.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ?
                                nfse_manaus.ItemChoiceType.Cnpj : nfse_manaus.ItemChoiceType.Cpf);
                            destTom.IdentificacaoTomador.CpfCnpj.Item = origTom.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        // The taker's municipal registration is dropped when the taker's address
                        // is in a municipality other than the service's; with no address it is
                        // kept.
                        if (origTom.Endereco != null && origTom.Endereco.CodigoMunicipio != origservico.CodigoMunicipio)
                            destTom.IdentificacaoTomador.InscricaoMunicipal = null;
                        else
                            destTom.IdentificacaoTomador.InscricaoMunicipal = origTom.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    destTom.RazaoSocial = origTom.RazaoSocial;
                    if (origTom.Endereco != null)
                    {
                        destTom.Endereco = new nfse_manaus.tcEndereco();
                        destTom.Endereco.Endereco = origTom.Endereco.Endereco;
                        destTom.Endereco.Numero = origTom.Endereco.Numero;
                        destTom.Endereco.Complemento = origTom.Endereco.Complemento;
                        destTom.Endereco.Bairro = origTom.Endereco.Bairro;
                        destTom.Endereco.CodigoMunicipioSpecified = origTom.Endereco.CodigoMunicipioSpecified;

                        destTom.Endereco.CodigoMunicipio = origTom.Endereco.CodigoMunicipio;
                        destTom.Endereco.Uf = origTom.Endereco.Uf;
                        destTom.Endereco.CepSpecified = true;

                        // Int32.Parse rejects a hyphenated or empty CEP; the catch logs the error
                        // and the rest of the RPS is still converted. Parsing also drops leading
                        // zeros, so "01001000" is sent as 1001000.
                        try
                        {
                            destTom.Endereco.Cep = Int32.Parse(origTom.Endereco.Cep);
                        }
                        catch
                        {
                            Log.WriteLine("ERRO: Conversão do CEP do Tomador.");
                        }
                    }

                    if (origTom.Contato != null)
                    {
                        destTom.Contato = new nfse_manaus.tcContato();
                        destTom.Contato.Telefone = origTom.Contato.Telefone;
                        destTom.Contato.Email = origTom.Contato.Email;
                    }
                }
                // The intermediary is never sent.
                destTc.IntermediarioServico = null;
            }
            return dest;
        }



        /// <summary>
        /// Copies the reply's choice items in order, matching each by its element name. A Protocolo
        /// item is also stored in protocolo and causes lotes\&lt;cnpj&gt;\&lt;protocol&gt; to be
        /// written with the RPS number, series and type on three lines, overwriting any file of
        /// that name. An item with any other element name leaves both of its slots at their
        /// defaults.
        /// </summary>
        nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(DadosArquivo dadosArquivo,
            nfse_manaus.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta retorno = new nfsetipos.EnviarLoteRpsResposta();

            // Both arrays are sized from orig.Items, so each position in the result matches the
            // same position in the reply.
            retorno.Items = new object[orig.Items.Length];
            retorno.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];

            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_manaus.ItemsChoiceType3.NumeroLote)
                {
                    retorno.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    retorno.Items[i] = orig.Items[i];
                }
                else
                {
                    if (orig.ItemsElementName[i] == nfse_manaus.ItemsChoiceType3.DataRecebimento)
                    {
                        retorno.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                        retorno.Items[i] = orig.Items[i];
                    }
                    else
                    {
                        if (orig.ItemsElementName[i] == nfse_manaus.ItemsChoiceType3.Protocolo)
                        {
                            retorno.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                            retorno.Items[i] = orig.Items[i];
                            protocolo = (string)orig.Items[i];

                            // Directory.CreateDirectory also creates missing parent folders, so
                            // lotes and the CNPJ folder both appear on first use.
                            string pasta = "lotes\\" + dadosArquivo.cnpj;
                            if (!Directory.Exists(pasta))
                            {
                                Directory.CreateDirectory(pasta);
                            }
                            pasta = pasta + "\\" + protocolo;
                            StreamWriter sw = new StreamWriter(pasta);
                            sw.WriteLine(dadosArquivo.numeroRps);
                            sw.WriteLine(dadosArquivo.serieRps);
                            sw.WriteLine(dadosArquivo.tipoRps);
                            sw.Close();
                        }
                        else
                        {
                            if (orig.ItemsElementName[i] == nfse_manaus.ItemsChoiceType3.ListaMensagemRetorno)
                            {
                                retorno.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                                retorno.Items[i] = new nfsetipos.ListaMensagemRetorno();
                                ConverteListaMensagemRetorno((nfse_manaus.ListaMensagemRetorno) orig.Items[i],
                                    (nfsetipos.ListaMensagemRetorno) retorno.Items[i]);
                            }
                        }
                    }
                }
            }

            return retorno;
        }


        /// <summary>
        /// Carries the provider's registration and the protocol. The CPF/CNPJ value goes into Cnpj
        /// whether the generic choice was CPF or CNPJ.
        /// </summary>
        public nfse_manaus.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_manaus.ConsultarLoteRpsEnvio dest = new nfse_manaus.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_manaus.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }

        /// <summary>
        /// Situacao 3 marks a message list and 4 a note list. For a note list only CompNfse[0] is
        /// converted, into a one-element array with versao "2.00". An Item of any other type leaves
        /// Situacao and Item at their defaults.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_manaus.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta retorno = new nfsetipos.ConsultarLoteRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_manaus.ListaMensagemRetorno))
            {
                retorno.Situacao = 3;
                retorno.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_manaus.ListaMensagemRetorno)orig.Item,
                    (nfsetipos.ListaMensagemRetorno)retorno.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_manaus.ConsultarLoteRpsRespostaListaNfse))
            {
                retorno.Situacao = 4;
                retorno.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfsetipos.tcCompNfse[] tcCompNfse = new nfsetipos.tcCompNfse[1];
                tcCompNfse[0] = new nfsetipos.tcCompNfse();

                nfse_manaus.ConsultarLoteRpsRespostaListaNfse origlistaNfse = (nfse_manaus.ConsultarLoteRpsRespostaListaNfse)orig.Item;

                tcCompNfse[0].Nfse = new nfsetipos.tcNfse();
                tcCompNfse[0].Nfse.versao = "2.00";
                tcCompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_manaus.tcInfNfse nfseTcManaus = origlistaNfse.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseTc = tcCompNfse[0].Nfse.InfNfse;
                ConverteNfse(nfseTcManaus, nfseTc);

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)(retorno.Item)).CompNfse = tcCompNfse;
            }
            return retorno;
        }

        /// <summary>
        /// Turns a stored RPS identification into a query by RPS and calls BeltaroConsultarNfseRps
        /// with the saved URL and certificate. A successful answer is then reshaped to look like a
        /// lot-query answer.
        /// </summary>
        string enviaConsultaRps(DadosArquivo dadosArquivo, BeltaroConsultarLoteRpsEnvio envio)
        {
            BeltaroConsultarNfseRpsEnvio consulta = new BeltaroConsultarNfseRpsEnvio();
            consulta.Ambiente = envio.Ambiente;
            consulta.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();
            consulta.ConsultarNfseRpsEnvio.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = dadosArquivo.numeroRps;
            consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = dadosArquivo.serieRps;
            consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = sbyte.Parse(dadosArquivo.tipoRps);
            consulta.ConsultarNfseRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            consulta.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            consulta.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consulta.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
            consulta.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

            string respostaManaus = "";

            BeltaroConsultarNfseRps(consulta, dadosArquivo.url, dadosArquivo.certificado, ref respostaManaus);

            // The presence of CodigoVerificacao is taken to mean a note was found. The root is
            // renamed and CompNfse wrapped, so <ConsultarNfseRpsResposta
            // ...><CompNfse>...</CompNfse> becomes <ConsultarLoteRpsResposta
            // ...><Situacao>4</Situacao><ListaNfse><CompNfse>...</CompNfse></ListaNfse>. An error
            // answer keeps its original root.
            if (respostaManaus.Contains("CodigoVerificacao"))
            {
                respostaManaus = respostaManaus.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta");
                respostaManaus = respostaManaus.Replace("<CompNfse>", "<Situacao>4</Situacao><ListaNfse><CompNfse>");
                respostaManaus = respostaManaus.Replace("</CompNfse>", "</CompNfse></ListaNfse>");
            }


            return respostaManaus;
        }


        /// <summary>
        /// Copies the provider and the RPS number, series and type straight across, with no value
        /// transformed.
        /// </summary>
        public nfse_manaus.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_manaus.ConsultarNfseRpsEnvio dest = new nfse_manaus.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_manaus.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            dest.IdentificacaoRps = new nfse_manaus.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Typed conversion of a by-RPS reply: a message list is copied message by message, and a
        /// single tcCompNfse is converted through ConverteNfse into Item. A null Item leaves the
        /// result empty.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_manaus.ConsultarNfseRpsResposta orig, string psXmlResp)
        {
            nfsetipos.ConsultarNfseRpsResposta retorno = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item != null && orig.Item.GetType() == typeof(nfse_manaus.ListaMensagemRetorno))
            {
                retorno.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_manaus.ListaMensagemRetorno)orig.Item,
                    (nfsetipos.ListaMensagemRetorno)retorno.Item);
            }

            if (orig.Item != null && orig.Item.GetType() == typeof(nfse_manaus.tcCompNfse))
            {
                MontaCompNfse(psXmlResp);

                nfsetipos.tcCompNfse tcCompNfse = new nfsetipos.tcCompNfse();

                tcCompNfse.Nfse = new nfsetipos.tcNfse();
                tcCompNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_manaus.tcInfNfse nfseTcManaus = ((nfse_manaus.tcCompNfse) orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseTc = tcCompNfse.Nfse.InfNfse;
                ConverteNfse(nfseTcManaus, nfseTc);

                retorno.Item = tcCompNfse;
            }

            return retorno;
        }

        /// <summary>
        /// Builds the caller's reply text directly from the raw response. Any occurrence of
        /// ListaMensagemRetorno selects the error form, which keeps only the first Codigo, Mensagem
        /// and Correcao found anywhere in the document. Otherwise the note is rebuilt by
        /// MontaCompNfse inside a ConsultarNfseRpsResposta root.
        /// </summary>
        public string ConverteConsultarNfseRpsResposta(string psXmlResp)
        {
            if (psXmlResp.Contains("ListaMensagemRetorno"))
            {
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver stops the parser from fetching external DTDs or entities the
                // response refers to.
                doc.XmlResolver = null;
                doc.LoadXml(psXmlResp);

                XmlNodeList Codigo = doc.GetElementsByTagName("Codigo", "*");
                XmlNodeList Mensagem = doc.GetElementsByTagName("Mensagem", "*");
                XmlNodeList Correcao = doc.GetElementsByTagName("Correcao", "*");

                // InnerXml keeps entity escapes such as &amp; in the values, so the concatenated
                // text stays well-formed XML.
                return "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" +
                        Codigo[0].InnerXml + "</Codigo><Mensagem>" + Mensagem[0].InnerXml + "</Mensagem><Correcao>" +
                        Correcao[0].InnerXml + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
            else
            {
                return "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(psXmlResp) + "</ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Only NumeroNfseInicial is used. A 15-character number loses its first four characters
        /// and its leading zeros, e.g. "123400000000456" becomes "456". The remaining 11 digits
        /// must fit an Int32, or Int32.Parse throws OverflowException. Numbers of any other length
        /// are sent unchanged.
        /// </summary>
        public nfse_manaus.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_manaus.ConsultarNfseEnvio dest = new nfse_manaus.ConsultarNfseEnvio();
            dest.Prestador = new nfse_manaus.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            string nota = orig.Faixa.NumeroNfseInicial;

            if (nota.Length == 15)
            {
                nota = Int32.Parse(nota.Substring(4)).ToString();
            }

            dest.NumeroNfse = nota;

            return dest;
        }


        /// <summary>
        /// Works like ConverteConsultarLoteRpsResposta but sets no Situacao: message lists are
        /// copied, and of a note list only the first note is converted.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_manaus.ConsultarNfseResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta retorno = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_manaus.ListaMensagemRetorno))
            {
                retorno.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_manaus.ListaMensagemRetorno)orig.Item,
                    (nfsetipos.ListaMensagemRetorno)retorno.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_manaus.ConsultarNfseRespostaListaNfse))
            {
                retorno.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] tcCompNfse = new nfsetipos.tcCompNfse[1];
                tcCompNfse[0] = new nfsetipos.tcCompNfse();

                nfse_manaus.ConsultarNfseRespostaListaNfse origlistaNfse = (nfse_manaus.ConsultarNfseRespostaListaNfse)orig.Item;

                tcCompNfse[0].Nfse = new nfsetipos.tcNfse();
                tcCompNfse[0].Nfse.versao = "2.00";
                tcCompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_manaus.tcInfNfse nfseTcManaus = origlistaNfse.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseTc = tcCompNfse[0].Nfse.InfNfse;
                ConverteNfse(nfseTcManaus, nfseTc);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)(retorno.Item)).CompNfse = tcCompNfse;
            }


            return retorno;
        }

        /// <summary>
        /// Builds a cancellation request. The Id, provider identification and municipality are
        /// copied. The note number is trimmed and then shortened like in
        /// ConverteConsultarNfseEnvio. The cancel code is sent as text.
        /// </summary>
        public nfse_manaus.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_manaus.CancelarNfseEnvio dest = new nfse_manaus.CancelarNfseEnvio();
            dest.Pedido = new nfse_manaus.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_manaus.tcInfPedidoCancelamento();

            dest.Pedido.InfPedidoCancelamento.id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_manaus.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj =
                orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
                orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            string nota = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Trim();

            if (nota.Length == 15)
            {
                nota = Int32.Parse(nota.Substring(4)).ToString();
            }

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = nota;

            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento =
                orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();

            return dest;
        }


        /// <summary>
        /// Converts a cancellation reply: a message list is copied, and a cancellation becomes a
        /// one-element NfseCancelamento with versao "2.00". The cancel code text is trimmed and
        /// parsed with SByte.Parse, which throws on non-numeric text or values outside -128 to 127.
        /// The note number is also stored in gsNumeroNota.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_manaus.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta retorno = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_manaus.ListaMensagemRetorno))
            {
                retorno.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_manaus.ListaMensagemRetorno)orig.Item,
                    (nfsetipos.ListaMensagemRetorno)retorno.Item);
            }


            if (orig.Item.GetType() == typeof(nfse_manaus.tcCancelamentoNfse))
            {
                nfsetipos.RetCancelamento ret = new nfsetipos.RetCancelamento();

                ret.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                ret.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                ret.NfseCancelamento[0].versao = "2.00";

                nfsetipos.tcConfirmacaoCancelamento tcConfirm = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_manaus.tcConfirmacaoCancelamento origConfirm = ((nfse_manaus.tcCancelamentoNfse)orig.Item).Confirmacao;

                tcConfirm.Pedido = new nfsetipos.tcPedidoCancelamento();
                tcConfirm.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();

                tcConfirm.Pedido.InfPedidoCancelamento.Id = origConfirm.Pedido.InfPedidoCancelamento.id;
                tcConfirm.Pedido.InfPedidoCancelamento.CodigoCancelamento =
                    SByte.Parse(origConfirm.Pedido.InfPedidoCancelamento.CodigoCancelamento.Trim());
                tcConfirm.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

                tcConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                tcConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The identification is marked as Cnpj because the Manaus confirmation holds a
                // single Cnpj field.
                tcConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                tcConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item =
                    origConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj;
                tcConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
                    origConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                tcConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                    origConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                tcConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero =
                    origConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                gsNumeroNota = tcConfirm.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;

                tcConfirm.DataHora = origConfirm.DataHoraCancelamento;

                ret.NfseCancelamento[0].Confirmacao = tcConfirm;


                retorno.Item = ret;
            }

            return retorno;
        }


        /// <summary>
        /// Copies messages one by one. A null or empty source list returns early and leaves
        /// dest.MensagemRetorno null. A null or empty Correcao is not copied, so that element is
        /// left out.
        /// </summary>
        void ConverteListaMensagemRetorno(nfse_manaus.ListaMensagemRetorno orig,
            nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                if (orig.MensagemRetorno[i].Correcao != null && orig.MensagemRetorno[i].Correcao != "")
                {
                    dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
                }
            }
        }




        /// <summary>
        /// Maps a Manaus note into the generic tcInfNfse. Several generic fields are given fixed
        /// values or marked absent instead of being read from the reply: the value totals other
        /// than ValorLiquidoNfse, the RPS status, the replaced note and the construction data. It
        /// also records the note number in gsNumeroNota.
        /// </summary>
        void ConverteNfse(nfse_manaus.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero;

            gsNumeroNota = nfseDest.Numero;

            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;
            nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
            nfseDest.ValoresNfse.BaseCalculoSpecified = false;
            nfseDest.ValoresNfse.AliquotaSpecified = false;
            nfseDest.ValoresNfse.ValorIssSpecified = false;
            // ValorLiquidoNfse is recomputed as ValorServicos minus whichever of PIS, COFINS,
            // INSS, IR and CSLL are specified. Unlike the request side, ISS, other retentions and
            // discounts are not subtracted. Example: 1000 with PIS 6.50 and COFINS 30 gives
            // 963.50.
            nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos -
                                                    (!nfseOrig.Servico.Valores.ValorPisSpecified
                                                        ? 0
                                                        : nfseOrig.Servico.Valores.ValorPis) -
                                                    (!nfseOrig.Servico.Valores.ValorCofinsSpecified
                                                        ? 0
                                                        : nfseOrig.Servico.Valores.ValorCofins) -
                                                    (!nfseOrig.Servico.Valores.ValorInssSpecified
                                                        ? 0
                                                        : nfseOrig.Servico.Valores.ValorInss) -
                                                    (!nfseOrig.Servico.Valores.ValorIrSpecified
                                                        ? 0
                                                        : nfseOrig.Servico.Valores.ValorIr) -
                                                    (!nfseOrig.Servico.Valores.ValorCsllSpecified
                                                        ? 0
                                                        : nfseOrig.Servico.Valores.ValorCsll);
            nfseDest.ValorCreditoSpecified = false;
            nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
            nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
            nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
            nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
            nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
            nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified =
                nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
            nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
            nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
            nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
            // The numeric CEP is turned back into text without padding, so a CEP with leading
            // zeros comes back shorter, e.g. 1001000 instead of 01001000.
            nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
            nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
            nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

            nfsetipos.tcInfDeclaracaoPrestacaoServico destInfDeclaracao = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            destInfDeclaracao.Rps = new nfsetipos.tcInfRps();
            destInfDeclaracao.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            destInfDeclaracao.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
            destInfDeclaracao.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
            destInfDeclaracao.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            destInfDeclaracao.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            // The RPS status is fixed at 1 and the replaced RPS left empty, whatever the service
            // returned.
            destInfDeclaracao.Rps.Status = 1;
            destInfDeclaracao.Rps.RpsSubstituido = null;
            destInfDeclaracao.Competencia = nfseOrig.Competencia;
            destInfDeclaracao.Servico = new nfsetipos.tcDadosServico();
            destInfDeclaracao.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
            nfse_manaus.tcDadosServico origservico = nfseOrig.Servico;
            nfsetipos.tcDadosServico destServ = destInfDeclaracao.Servico;

            nfse_manaus.tcValores origValor = origservico.Valores;
            nfsetipos.tcValoresDeclaracaoServico destVal = destServ.Valores;

            destVal.ValorServicos = origValor.ValorServicos;

            // Only ValorServicos is kept among the declared values; every other amount is marked
            // absent.
            destVal.ValorDeducoesSpecified = false;
            destVal.ValorPisSpecified = false;
            destVal.ValorCofinsSpecified = false;
            destVal.ValorInssSpecified = false;
            destVal.ValorIrSpecified = false;
            destVal.ValorCsllSpecified = false;
            destVal.OutrasRetencoesSpecified = false;

            destVal.ValorIssSpecified = false;
            destVal.AliquotaSpecified = false;
            destVal.DescontoIncondicionadoSpecified = false;
            destVal.DescontoCondicionadoSpecified = false;

            destServ.IssRetido = origservico.Valores.IssRetido;
            destServ.ResponsavelRetencaoSpecified = false;

            destServ.ItemListaServico = origservico.ItemListaServico;
            destServ.CodigoCnaeSpecified = origservico.CodigoCnaeSpecified;
            destServ.CodigoCnae = origservico.CodigoCnae;
            destServ.CodigoTributacaoMunicipio = origservico.CodigoTributacaoMunicipio;
            destServ.Discriminacao = origservico.Discriminacao;
            destServ.CodigoMunicipio = origservico.CodigoMunicipio;
            // The country code is a fixed literal, not read from the reply.
            destServ.CodigoPais = "1058";

            // Reverse of the request mapping: NaturezaOperacao 1 and 2 give ExigibilidadeISS 1, 3
            // gives 3, and 4, 5 and 6 give 5, 6 and 7. The round trip is not exact: a request with
            // 4 goes out as 1 and comes back as 1, and 2 comes back as 3.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1:
                case 2:
                    destServ.ExigibilidadeISS = 1;
                    break;
                case 3:
                    destServ.ExigibilidadeISS = 3;
                    break;
                case 4:
                    destServ.ExigibilidadeISS = 5;
                    break;
                case 5:
                    destServ.ExigibilidadeISS = 6;
                    break;
                case 6:
                    destServ.ExigibilidadeISS = 7;
                    break;
            }

            destServ.MunicipioIncidenciaSpecified = false;
            destServ.NumeroProcesso = null;



            destInfDeclaracao.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            destInfDeclaracao.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            // The provider is always marked as Cnpj; the taker and the intermediary keep their
            // CPF/CNPJ kind through the enum comparison.
            destInfDeclaracao.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
            destInfDeclaracao.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
            destInfDeclaracao.Prestador.InscricaoMunicipal =
                nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;

            // TomadorServico, its IdentificacaoTomador and CpfCnpj are read without null checks,
            // so the reply must include them; only Endereco and Contato are optional.
            destInfDeclaracao.Tomador = new nfsetipos.tcDadosTomador();
            destInfDeclaracao.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
            destInfDeclaracao.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            destInfDeclaracao.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_manaus.ItemChoiceType.Cnpj
                    ? nfsetipos.ItemChoiceType.Cnpj
                    : nfsetipos.ItemChoiceType.Cpf;
            destInfDeclaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item =
                nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
            destInfDeclaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal =
                nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
            destInfDeclaracao.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;

            if (nfseOrig.TomadorServico.Endereco != null)
            {
                destInfDeclaracao.Tomador.Endereco = new nfsetipos.tcEndereco();
                destInfDeclaracao.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                destInfDeclaracao.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                destInfDeclaracao.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                destInfDeclaracao.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                destInfDeclaracao.Tomador.Endereco.CodigoMunicipioSpecified =
                    nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                destInfDeclaracao.Tomador.Endereco.CodigoMunicipio =
                    nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                destInfDeclaracao.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                destInfDeclaracao.Tomador.Endereco.CodigoPaisSpecified = false;
                destInfDeclaracao.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
            }

            if (nfseOrig.TomadorServico.Contato != null)
            {
                destInfDeclaracao.Tomador.Contato = new nfsetipos.tcContato();
                destInfDeclaracao.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                destInfDeclaracao.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
            }

            if (nfseOrig.IntermediarioServico != null)
            {
                destInfDeclaracao.Intermediario = new nfsetipos.tcDadosIntermediario();
                destInfDeclaracao.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                destInfDeclaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                destInfDeclaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName =
                    nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_manaus.ItemChoiceType.Cnpj
                        ? nfsetipos.ItemChoiceType.Cnpj
                        : nfsetipos.ItemChoiceType.Cpf;
                destInfDeclaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item =
                    nfseOrig.IntermediarioServico.CpfCnpj.Item;
                destInfDeclaracao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                    nfseOrig.IntermediarioServico.InscricaoMunicipal;
                destInfDeclaracao.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }

            destInfDeclaracao.ConstrucaoCivil = null;
            destInfDeclaracao.RegimeEspecialTributacaoSpecified = false;
            destInfDeclaracao.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            destInfDeclaracao.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }


        /// <summary>
        /// Rebuilds a minimal CompNfse fragment by string concatenation from elements found in the
        /// raw reply, not from the deserialized object. Each lookup takes the first match in
        /// document order, so the note number comes from the first Numero anywhere in the reply and
        /// the CNPJ from the first Cnpj.
        /// </summary>
        private string MontaCompNfse(string psXmlResp)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(psXmlResp);

            XmlNodeList cnpj = doc.GetElementsByTagName("Cnpj", "*");
            XmlNodeList notaNum = doc.GetElementsByTagName("Numero", "*");
            XmlNodeList verificacao = doc.GetElementsByTagName("CodigoVerificacao", "*");
            // These two lookups use the one-argument GetElementsByTagName, which matches the
            // qualified name, so a prefixed element such as ns:IdentificacaoRps would not be
            // found. The other lookups match the local name in any namespace.
            XmlNodeList rps = doc.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList dteHrEmissao = doc.GetElementsByTagName("DataEmissao");
            XmlNodeList simples = doc.GetElementsByTagName("OptanteSimplesNacional", "*");

            // Children are read by position and assumed to be Numero, Serie and Tipo in that
            // order. Whitespace between them does not shift the positions, because XmlDocument
            // drops insignificant whitespace by default.
            string numeroRps = rps[0].ChildNodes[0].InnerText;
            string serieRps = rps[0].ChildNodes[1].InnerText;
            string tipoRps = rps[0].ChildNodes[2].InnerText;
            // Two negative type codes are rewritten, -4 to 2 and -5 to 3; any other value passes
            // through.
            if (tipoRps == "-4")
                tipoRps = "2";
            if (tipoRps == "-5")
                tipoRps = "3";


            string dataEmissao = dteHrEmissao[0].InnerText;

            // The note number placed in the fragment comes from VerificaNumeroNfseParam, given the
            // texts of the first Cnpj and the first Numero.
            string numeroNfse = Funcoes.FunGenericas.VerificaNumeroNfseParam(cnpj[0].InnerText, notaNum[0].InnerText);

            string incentivoFiscal = "2";

            // A date shorter than 12 characters, such as a 10-character date-only value, gets
            // T00:00:00 appended. The same value is then used for the note date, the RPS date and
            // Competencia.
            if (dataEmissao.Length < 12)
                dataEmissao += "T00:00:00";

            string sTagReturn = "<CompNfse>" +
                                "<Nfse><InfNfse Id=\"nfse\"><Numero>" + numeroNfse + "</Numero><CodigoVerificacao>" + verificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>" + dataEmissao + "</DataEmissao>" +
                                "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numeroRps + "</Numero><Serie>" + serieRps + "</Serie><Tipo>" + tipoRps + "</Tipo>" +
                                "</IdentificacaoRps><DataEmissao>" + dataEmissao + "</DataEmissao> <Status>1</Status></Rps><Competencia>" + dataEmissao + "</Competencia>";

            // Optante defaults to 1 and becomes 2 only when the first OptanteSimplesNacional text
            // is exactly 0; with no such element it stays 1. IncentivoFiscal is always 2.
            string optanteSimples = "1";
            if (simples != null && simples.Count > 0)
            {
                if (simples[0].InnerText == "0")
                {
                    optanteSimples = "2";
                }
            }
            sTagReturn = sTagReturn + "<OptanteSimplesNacional>" + optanteSimples + "</OptanteSimplesNacional>";
            sTagReturn = sTagReturn + "<IncentivoFiscal>" + incentivoFiscal + "</IncentivoFiscal>";

            sTagReturn = sTagReturn + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>";
            sTagReturn = sTagReturn + "</InfNfse></Nfse></CompNfse>";

            return sTagReturn;
        }


        /// <summary>
        /// Raw transport used when EnvioWsdl is nao. It posts a hand-built SOAP envelope to the lot
        /// reception path and returns either the unwrapped output XML or the whole response text.
        /// </summary>
        private string Transmite(string url, string xml, int iTimeout)
        {
            url += "/arecepcionarloterps";

            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)WebRequest.Create(url);
            Log.WriteLine("Transmite(): " + url);
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            string action = "http://www.e-nfs.com.braction/ARECEPCIONARLOTERPS.Execute";
            req.Headers.Add("SOAPAction", action);


            string soapEnvelope = MontaSoap(xml);

            // Same rule as the proxy calls: 100 or less keeps the default, and larger values are
            // seconds turned into milliseconds.
            if(iTimeout > 100)
            {
                int timeOld = req.Timeout;
                req.Timeout = iTimeout * 1000;
                Log.WriteLine("Timeout alterado de " + timeOld + " para: " + req.Timeout);
            }

            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            byte[] buffer = encoding.GetBytes(soapEnvelope);
            // ContentLength is the encoded byte count, not the string length, so multi-byte
            // characters are counted correctly.
            req.ContentLength = buffer.Length;

            var stream = req.GetRequestStream();
            stream.Write(buffer, 0, buffer.Length);
            stream.Close();

            // GetResponse throws WebException when the server answers with an error HTTP status,
            // so such a reply reaches the caller as an exception rather than as text.
            WebResponse response = req.GetResponse();

            StreamReader sr = new StreamReader(response.GetResponseStream());
            string result = sr.ReadToEnd();
            // close the stream 
            sr.Close();

            // When the body contains Outputxml, the first such element's InnerText is returned.
            // InnerText unescapes the embedded document, so the caller gets plain XML rather than
            // the escaped form inside the envelope.
            if(result.Contains("Outputxml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(result);

                XmlNodeList nodeList = doc.GetElementsByTagName("Outputxml", "*");
                result = nodeList[0].InnerText;
            }

            return result;
        }


        /// <summary>
        /// Places the request inside the SOAP body as escaped text. &amp; is escaped first so the
        /// ampersands introduced by &amp;lt; and &amp;gt; are not escaped again: &lt;a&gt;&amp;
        /// becomes &amp;lt;a&amp;gt;&amp;amp;. Quotes are left as they are, which element content
        /// allows.
        /// </summary>
        private string MontaSoap(string envioConvertido)
        {
            envioConvertido = envioConvertido.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>" +
                "<RecepcionarLoteRPS.Execute xmlns=\"http://www.e-nfs.com.br\"><Nfsecabecmsg>" +
                "&lt;cabecalho versao=\"201001\"&gt;&lt;versaoDados&gt;V2010&lt;/versaoDados&gt;&lt;/cabecalho&gt;" +
                "</Nfsecabecmsg><Nfsedadosmsg>" + envioConvertido + "</Nfsedadosmsg></RecepcionarLoteRPS.Execute></soap:Body></soap:Envelope>";
        }


        /// <summary>
        /// Carries the RPS identification, URL and certificate from the send or lot query to the
        /// follow-up query by RPS; cnpj and protocolo also name the folder and file on disk.
        /// </summary>
        public class DadosArquivo
        {
            public string cnpj;
            public string protocolo;
            public string numeroRps;
            public string serieRps;
            public string tipoRps;
            public string url;
            public X509Certificate2 certificado;
        }
    }
}
