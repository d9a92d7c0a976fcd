/*
 * Adapts the integrator's generic NFS-e requests to one city web service and adapts that service's
 * replies back. Each public Beltaro method follows the same path. A Converte method copies the
 * nfsetipos object into nfse_imperatriz types, and XmlSerializer turns the result into XML. The
 * send and cancel methods sign it with AssinadorXml. Transmite wraps it in a SOAP envelope and
 * posts it, and the reply is unescaped, searched by tag name and rebuilt as a response string in
 * the nfse namespace. MontaCompNfse, montaMensagemRetorno and MontaRetCancelamento build those
 * fragments, and note numbers in them pass through VerificaNumeroNfseParam, which reads a per-CNPJ
 * setting from integrador_nfse.xml. Results reach the caller only through the ref string resposta,
 * and most failures while reading a reply become a fixed error answer instead of an exception.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Security;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Web.Services.Protocols;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao for one city. The class holds no instance fields, so
    /// each call works only from its arguments, the constants below and the configuration read
    /// during the call. The one side effect shared between calls is the process-wide certificate
    /// callback that Transmite installs for https URLs.
    /// </summary>
    public class plugin_imperatriz : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Value handed back by Versao. It is kept apart from VERSAO, which only labels the log
        /// line each Beltaro method writes on entry.
        /// </summary>
        private const string VERSAONOVA = "5";
        private const string VERSAO = "v5 23/01/2024";
        /// <summary>
        /// Target namespace given to ValidadorXml.ValidaXML together with the schema file
        /// nfse_imperatriz.xsd when an outgoing lot is checked. The rebuilt responses write the
        /// same namespace inline as their default xmlns.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        private const string CABECALHO = "<cabecalho versao=\"2.04\"><versaoDados>2.04</versaoDados><cabecalho>";


        /// <summary>
        /// Reports VERSAONOVA through the ref parameter; whatever the caller passed in is
        /// overwritten.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both ref values receive the same endpoint, so choosing production or homologation in the
        /// caller does not change where requests go. Transmite posts to whatever url it is handed.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://nfse-ma-imperatriz.portalfacil.com.br/nfseserv/webservice/servicos";
            homologacao = "https://nfse-ma-imperatriz.portalfacil.com.br/nfseserv/webservice/servicos";
        }

        /// <summary>
        /// Callback installed on ServicePointManager by Transmite. It logs the server certificate's
        /// name and accepts the TLS connection only when the platform reported no policy error,
        /// such as a name mismatch or an untrusted chain. Because the callback is process-wide,
        /// once it is set it also judges every later https request made by the process.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a lot of RPS for asynchronous processing. The lot is converted, serialized, signed
        /// when a certificate is given (each Rps, then the whole LoteRps), validated against the
        /// schema and posted as RecepcionarLoteRps. The reply becomes one of three
        /// EnviarLoteRpsResposta shapes: a single error, a list of errors, or the receipt with lot
        /// number, reception date and protocol.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // VERSAO is written with the method name so the log shows which plugin build handled
            // each call.
            nfsecomum.Log.WriteLine("plugin_imperatriz BeltaroEnviarLoteRps "+VERSAO);

            // Conversion reads every RPS up to QuantidadeRps and dereferences nested objects such
            // as Tomador and Contato. A missing part of the generic request therefore throws here,
            // before anything is serialized or sent, and this method does not catch it.
            nfse_imperatriz.EnviarLoteRpsEnvio envioConvert = ConverteEnviarLoteRpsEnvio(envio);

            // The stream starts with 512000 bytes of capacity and grows if the lot is larger.
            // Serialize leaves the position at the end, so the Seek back to 0 is needed; without
            // it, the Read below would copy nothing.
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(nfse_imperatriz.EnviarLoteRpsEnvio));
            xs.Serialize(stream, envioConvert);
            stream.Seek(0, SeekOrigin.Begin);
            // The buffer is sized to the whole serialized length, and the cast to int keeps the
            // full value for any request below int.MaxValue bytes. The bytes are decoded as UTF-8
            // to get the text that is logged and loaded.
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(buffer);

            // The unsigned XML is logged in full before signing, so the log holds both the
            // converted and the signed forms of the same request.
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

            // The text is loaded into an XmlDocument because AssinaXML takes the document by ref.
            // The signed text is read back from it afterwards.
            XmlDocument xmlEnvio = new System.Xml.XmlDocument();
            xmlEnvio.LoadXml(xml);

            // Without a certificate the XML goes out unsigned, and the certificate log lines are
            // skipped as well.
            if (certificado != null)
            {
                nfsecomum.Log.WriteLine("certificado versao:" + certificado.Version);
                nfsecomum.Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // Rps is signed first, with InfDeclaracaoPrestacaoServico given as the further
                // element name, and LoteRps second. The second call works on the document as the
                // first call left it, so swapping the two calls changes what the lot-level
                // signature is computed over.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmlEnvio);
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlEnvio);
            }

            // OuterXml reserializes the signed DOM, so from here on the text sent differs from the
            // unsigned text logged above.
            xml = xmlEnvio.OuterXml;

            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xml);

            // Schema validation runs after signing, on the exact document that will be sent.
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_imperatriz.xsd", xmlEnvio);
            
            // The lot's CNPJ goes to Transmite so it can look up this company's layoutMarituba
            // setting, which selects the SOAP namespace and the SOAPAction.
            string respPrefeitura = Transmite(url, certificado, "RecepcionarLoteRps", xml, CABECALHO,envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
            
            //Padroniza respPrefeitura de acordo com schema
            respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"")
                .Replace("&amp;", "&");

            // The line above has just unescaped any entity-escaped inner document in the reply. It
            // replaces &amp; last, so a literal "&amp;lt;" becomes "&lt;" and not "<". The inner
            // declaration is then removed because, once unescaped, it sits after the envelope's
            // start, and LoadXml rejects a declaration that is not at the very beginning. Only
            // this exact form is removed; a declaration that carries an encoding attribute stays.
            respPrefeitura = respPrefeitura.Replace("<?xml version=\"1.0\"?>", "");
            nfsecomum.Log.WriteLine("Resposta: " + respPrefeitura);

            XmlDocument xmlResp = new XmlDocument();
            // With XmlResolver set to null, the parser does not fetch external DTDs or entities
            // named in the reply.
            xmlResp.XmlResolver = null;

            // Every failure from here on lands in the catch and becomes the fixed E99 answer. That
            // includes an empty reply from Transmite after a WebException, since LoadXml("")
            // throws, and a missing element whose [0] comes back null.
            try
            {
                xmlResp.LoadXml(respPrefeitura);

                // GetElementsByTagName with "*" as the namespace matches the local name in any
                // namespace, so these lookups work whether or not the city prefixes its elements.
                // Each list covers the whole document, SOAP envelope included.
                XmlNodeList xmlNumeroProtocolo = xmlResp.GetElementsByTagName("Protocolo", "*");
                XmlNodeList xmlNumeroLote = xmlResp.GetElementsByTagName("NumeroLote", "*");
                XmlNodeList xmlDataRecebimento = xmlResp.GetElementsByTagName("DataRecebimento", "*");

                XmlNodeList xmlMensagemRetorno = xmlResp.GetElementsByTagName("MensagemRetorno", "*");

                XmlNodeList xmlCodigo = xmlResp.GetElementsByTagName("Codigo", "*");
                XmlNodeList xmlDescricao = xmlResp.GetElementsByTagName("Mensagem", "*");
                XmlNodeList xmlCorrecao = xmlResp.GetElementsByTagName("Correcao", "*");

                nfsecomum.Log.WriteLine("try2");

                // The first Codigo anywhere in the reply wins. Its text, and the first Mensagem
                // and first Correcao in the document, are copied into one MensagemRetorno. If the
                // reply has a Codigo but no Correcao, xmlCorrecao[0] is null and the catch answers
                // E99 instead.
                if (xmlCodigo != null && xmlCodigo.Count > 0)
                {
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>"
                        + xmlCodigo[0].InnerText +
                        "</Codigo><Mensagem>" + xmlDescricao[0].InnerText +
                        "</Mensagem><Correcao>" + xmlCorrecao[0].InnerText +
                        "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else if(xmlMensagemRetorno != null && xmlMensagemRetorno.Count > 0 && xmlNumeroProtocolo!=null && xmlNumeroProtocolo.Count >0 )
                {
                    // This branch is reached only when the reply has no element named Codigo but
                    // has both MensagemRetorno and Protocolo. Code, message and correction are
                    // therefore read by position, as the first three children of each
                    // MensagemRetorno. LoadXml drops whitespace-only text by default, so
                    // indentation in the reply does not shift those positions.
                    nfsecomum.Log.WriteLine("try3");

                    // respPrefeitura is reused to collect the rebuilt messages; the raw reply is
                    // not needed after parsing.
                    respPrefeitura = "";
                    foreach (XmlNode xm in xmlMensagemRetorno)
                    {
                        nfsecomum.Log.WriteLine("try4");
                        respPrefeitura = respPrefeitura +
                            "<MensagemRetorno><Codigo>" +
                            xm.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" +
                            xm.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" +
                            xm.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                    }

                    // The list is wrapped in the same EnviarLoteRpsResposta root that the other
                    // branches use, so the caller sees one root element whatever the outcome.
                    resposta = "<EnviarLoteRpsResposta "+
                        "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                        + respPrefeitura +
                        "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    // With no Codigo, and without both MensagemRetorno and Protocolo, the reply is
                    // read as a receipt. NumeroLote, DataRecebimento and Protocolo must each be
                    // present. If one is missing, its [0] is null and the catch answers E99.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>"
                        + xmlNumeroLote[0].InnerText +
                        "</NumeroLote><DataRecebimento>" + xmlDataRecebimento[0].InnerText +
                        "</DataRecebimento><Protocolo>" + xmlNumeroProtocolo[0].InnerText +
                        "</Protocolo></EnviarLoteRpsResposta>";
                }  
            }
            catch
            {
                // The exception object is not logged here. Only this marker and the raw reply
                // logged above remain to trace the cause.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" 
                    +"<ListaMensagemRetorno>"
                + "<MensagemRetorno>" 
                + "<Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_imperatriz</Mensagem><Correcao>Verficiar Log do integrador para identificar erro." +
                "</Correcao></MensagemRetorno></ListaMensagemRetorno>" +
                "</EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Same flow as BeltaroEnviarLoteRps, but under the RecepcionarLoteRpsSincrono operation.
        /// The serialized XML is renamed to EnviarLoteRpsSincronoEnvio by text replacement, both
        /// signatures are made on the renamed document, and no schema validation call follows. The
        /// reply is mapped with the same three-way rule, still under an EnviarLoteRpsResposta root.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {

            // The log label names the synchronous method, so the two send paths can be told apart
            // in the integrator log.
            nfsecomum.Log.WriteLine("plugin_imperatriz BeltaroEnviarLoteRpsSincrono "+VERSAO);

            // The synchronous request reuses the asynchronous converter; only the root element
            // name differs, and that is changed on the text below.
            nfse_imperatriz.EnviarLoteRpsEnvio envioConvert = ConverteEnviarLoteRpsEnvio(envio);


            // The serialization steps match the asynchronous send. The rename below works on the
            // decoded string, not on the object, so the converter stays shared.
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(nfse_imperatriz.EnviarLoteRpsEnvio));
            xs.Serialize(stream, envioConvert);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            // Replace changes every occurrence of the text, which turns both the opening and the
            // closing root tag into the synchronous name and keeps the root well formed. Renaming
            // happens before loading and signing, so the signatures are computed over the XML that
            // is actually sent.
            string xml = System.Text.Encoding.UTF8.GetString(buffer).Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");


            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);
            
            XmlDocument xmlEnvio = new System.Xml.XmlDocument();
            xmlEnvio.LoadXml(xml);
            
            // Signing order and element names match the asynchronous send: each Rps first, then
            // LoteRps.
            if (certificado != null)
            {
                nfsecomum.AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmlEnvio);
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmlEnvio);
            }

            // The signed text is taken from the DOM exactly as in the asynchronous send.
            xml = xmlEnvio.OuterXml;

            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xml);


            // Only the operation name differs from the asynchronous call. Envelope, header and
            // CNPJ lookup in Transmite are the same.
            string respPrefeitura = Transmite(url, certificado, "RecepcionarLoteRpsSincrono", xml, CABECALHO, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
            
            //Padroniza respPrefeitura de acordo com schema
            respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
            // Same declaration removal as in the asynchronous send, needed for the same reason
            // before LoadXml.
            respPrefeitura = respPrefeitura.Replace("<?xml version=\"1.0\"?>", "");
            nfsecomum.Log.WriteLine("Resposta: " + respPrefeitura);

            XmlDocument xmlResp = new XmlDocument();
            xmlResp.XmlResolver = null;


            // The reply mapping below duplicates the asynchronous one. A change to either copy has
            // to be repeated in the other for both sends to answer alike.
            try
            {
                xmlResp.LoadXml(respPrefeitura);

                XmlNodeList xmlNumeroProtocolo = xmlResp.GetElementsByTagName("Protocolo", "*");
                XmlNodeList xmlNumeroLote = xmlResp.GetElementsByTagName("NumeroLote", "*");
                XmlNodeList xmlDataRecebimento = xmlResp.GetElementsByTagName("DataRecebimento", "*");

                XmlNodeList xmlMensagemRetorno = xmlResp.GetElementsByTagName("MensagemRetorno", "*");

                XmlNodeList xmlCodigo = xmlResp.GetElementsByTagName("Codigo", "*");
                XmlNodeList xmlDescricao = xmlResp.GetElementsByTagName("Mensagem", "*");
                XmlNodeList xmlCorrecao = xmlResp.GetElementsByTagName("Correcao", "*");

                nfsecomum.Log.WriteLine("try2");

                // The first Codigo in the reply produces a single-message error answer. A Codigo
                // without Mensagem or Correcao falls into the catch.
                if (xmlCodigo != null && xmlCodigo.Count > 0)
                {
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>"
                        + xmlCodigo[0].InnerText +
                        "</Codigo><Mensagem>" + xmlDescricao[0].InnerText +
                        "</Mensagem><Correcao>" + xmlCorrecao[0].InnerText +
                        "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else if (xmlMensagemRetorno != null && xmlMensagemRetorno.Count > 0 && xmlNumeroProtocolo != null && xmlNumeroProtocolo.Count > 0)
                {
                    // No Codigo exists here, so the first three children of each MensagemRetorno
                    // are taken by position as code, message and correction.
                    nfsecomum.Log.WriteLine("try3");

                    respPrefeitura = "";

                    foreach (XmlNode xm in xmlMensagemRetorno)
                    {
                        nfsecomum.Log.WriteLine("try4");
                        respPrefeitura = respPrefeitura +
                            "<MensagemRetorno><Codigo>" +
                            xm.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" +
                            xm.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" +
                            xm.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                    }

                    resposta = "<EnviarLoteRpsResposta " +
                        "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                        + respPrefeitura +
                        "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    // Receipt case: NumeroLote, DataRecebimento and Protocolo are all required.
                    // Any missing one makes [0] null and sends control to the catch.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>"
                        + xmlNumeroLote[0].InnerText +
                        "</NumeroLote><DataRecebimento>" + xmlDataRecebimento[0].InnerText +
                        "</DataRecebimento><Protocolo>" + xmlNumeroProtocolo[0].InnerText +
                        "</Protocolo></EnviarLoteRpsResposta>";
                }
            }
            catch
            {
                // As in the asynchronous send, every failure while reading the reply gives the
                // same E99 answer.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                    + "<ListaMensagemRetorno>"
                + "<MensagemRetorno>"
                + "<Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_imperatriz</Mensagem><Correcao>Verficiar Log do integrador para identificar erro." +
                "</Correcao></MensagemRetorno></ListaMensagemRetorno>" +
                "</EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Queries a lot by protocol. It returns either the lot's notes, each rebuilt by
        /// MontaCompNfse under Situacao 4, or the lot's messages, rebuilt by montaMensagemRetorno
        /// under Situacao 3. Nothing is signed. Unlike the other methods, the first parsing steps
        /// are outside the try, so an empty or malformed reply throws to the caller.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_imperatriz BeltaroConsultarLoteRps "+VERSAO);

            // Only the provider's CpfCnpj and the protocol are carried into the query.
            nfse_imperatriz.ConsultarLoteRpsEnvio envioConvert = ConverteConsultarLoteRpsEnvio(envio);

            // The serialize, rewind and read steps are the same as in the send methods; the text
            // that results is sent unsigned.
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(nfse_imperatriz.ConsultarLoteRpsEnvio));
            xs.Serialize(stream, envioConvert);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(buffer);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);


            // LoadXml throws here if the serialized request is not well formed. The string xml,
            // not this document, is what Transmite sends.
            XmlDocument xmlEnvio = new System.Xml.XmlDocument();
            xmlEnvio.LoadXml(xml);

            // The provider's CNPJ from the query selects the SOAP layout in Transmite.
            string respPrefeitura = Transmite(url, certificado, "ConsultarLoteRps", xml, CABECALHO, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
            respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
            respPrefeitura = respPrefeitura.Replace("<?xml version=\"1.0\"?>", "");

            // The reply is logged after unescaping and declaration removal, so the log shows the
            // text the parsers below receive.
            nfsecomum.Log.WriteLine("Resp: " + respPrefeitura);

            XmlDocument xmlResp = new XmlDocument();
            xmlResp.XmlResolver = null;

            // This call is outside the try, as are the parses in the block that follows. A reply
            // that is empty, as Transmite returns after a WebException, or that is not well formed
            // throws out of the method and leaves resposta unchanged.
            xmlResp.LoadXml(respPrefeitura);

            XmlNodeList xmlRetorno = xmlResp.GetElementsByTagName("return", "*");

            XmlDocument xmlRespCorrigido = new XmlDocument();
            xmlRespCorrigido.XmlResolver = null;

            if (xmlRetorno != null && xmlRetorno.Count > 0)
            {
                for (int i = 0; i < xmlRetorno.Count; i++)
                {
                    xmlRetorno[i].InnerText = xmlRetorno[i].InnerText
                        .Replace("ii:", "")
                        .Replace(":ii", "");
                }


                xmlRespCorrigido.LoadXml(xmlRetorno[0].InnerText);
            }
            else
            {
                xmlRespCorrigido.LoadXml(respPrefeitura);
            }



            if (xmlRetorno != null && xmlRetorno.Count > 0)
            {
                xmlRetorno[0].InnerText = xmlRetorno[0].InnerText
                    .Replace("<?xml version=\"1.0\"?>", "")
                .Replace("<ConsultarLoteRpsResposta>", "")
                .Replace("</ConsultarLoteRpsResposta>", "")
                .Replace("<ListaNfse>", "")
                .Replace("</ListaNfse>", "");
            }

            // The try parses respPrefeitura again; everything below works from that string.
            try
            {
                XmlDocument xmlDocResposta = new XmlDocument();
                xmlDocResposta.XmlResolver = null;
                xmlDocResposta.LoadXml(respPrefeitura);
                
                XmlNodeList xmlCompNota = xmlDocResposta.GetElementsByTagName("CompNfse", "*");

                // Any CompNfse means the lot produced notes; otherwise the reply is treated as a
                // message list. A reply with neither still gets one message, because
                // montaMensagemRetorno supplies code 99 when it finds nothing.
                if (xmlCompNota != null && xmlCompNota.Count > 0)
                {
                    // Each CompNfse of the reply is rebuilt on its own.
                    string notas = "";
                    // Each note's OuterXml is passed separately, so MontaCompNfse parses that note
                    // alone. Its first-match lookups, such as Numero and CodigoVerificacao,
                    // therefore cannot pick values from a neighbouring note. The provider CNPJ
                    // decides whether note numbers are shortened.
                    foreach (XmlNode xmlNota in xmlCompNota)
                        notas = notas + MontaCompNfse(xmlNota.OuterXml, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    // The rebuilt answer carries its own UTF-8 declaration, the xsi and xsd
                    // prefixes and the notes inside ListaNfse, in reply order.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>4</Situacao>" +
                        "<ListaNfse>" +
                        notas +
                        "</ListaNfse>" +
                        "</ConsultarLoteRpsResposta>";
                }
                else
                {
                    // montaMensagemRetorno returns a run of MensagemRetorno elements, taken from
                    // Resultado or MensagemRetorno nodes. That run is wrapped here under Situacao
                    // 3.
                    respPrefeitura = montaMensagemRetorno(respPrefeitura, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    
                    resposta = "<ConsultarLoteRpsResposta " +
                        "xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>3</Situacao>" +
                        "<ListaMensagemRetorno>" +
                        respPrefeitura +
                        "</ListaMensagemRetorno>" +
                        "</ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from MontaCompNfse end here, for example a missing CodigoVerificacao
                // or a date that Convert.ToDateTime cannot read. The answer uses Situacao 1 and
                // code E90, with the exception message in Correcao.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E90</Codigo><Mensagem>Erro de exceção no plugin_tecnosis</Mensagem><Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";;
            }
        }

        /// <summary>
        /// Queries the note issued for one RPS. The whole reply goes to MontaCompNfse, so one note
        /// is returned, built from the first matching elements in document order. When no CompNfse
        /// is present, the messages are rebuilt instead.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_imperatriz BeltaroConsultarNfseRps "+VERSAO);

            // The converter carries the provider's CpfCnpj and municipal registration plus the RPS
            // number, series and type.
            nfse_imperatriz.ConsultarNfseRpsEnvio envioConvert = ConverteConsultarNfseRpsEnvio(envio);
            
            // The same serialization steps as the other methods produce the query text.
            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(nfse_imperatriz.ConsultarNfseRpsEnvio));
            xs.Serialize(stream, envioConvert);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(buffer);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);


            XmlDocument xmlEnvio = new System.Xml.XmlDocument();
            xmlEnvio.LoadXml(xml);

            // The query is sent as ConsultarNfsePorRps without a signature; the CNPJ again drives
            // Transmite's choice of envelope.
            string respPrefeitura = Transmite(url, certificado, "ConsultarNfsePorRps", xml, CABECALHO, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
            respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
            respPrefeitura = respPrefeitura.Replace("<?xml version=\"1.0\"?>", "");

            nfsecomum.Log.WriteLine("Resposta: " + respPrefeitura);

            XmlDocument xmlResp = new XmlDocument();
            xmlResp.XmlResolver = null;

            // Here the first LoadXml is inside the try, so an empty reply ends as the E99 answer
            // rather than as an exception.
            try
            {
                xmlResp.LoadXml(respPrefeitura);
                XmlNodeList xmlCompNota = xmlResp.GetElementsByTagName("CompNfse", "*");

                if (xmlCompNota != null && xmlCompNota.Count > 0)
                {
                    // MontaCompNfse receives the whole reply, so the note number is the first
                    // Numero element in document order. The reply has to place the note's own
                    // Numero before the Numero inside IdentificacaoRps for the right value to be
                    // taken.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        MontaCompNfse(respPrefeitura, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) +
                        "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    // An empty CNPJ is passed. The messages come from Resultado or MensagemRetorno
                    // elements, or from the code 99 fallback.
                    respPrefeitura = montaMensagemRetorno(respPrefeitura, "");
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                        respPrefeitura +
                        "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                // Parsing and building errors give code E99 with the exception message as the
                // correction.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_tecnosis</Mensagem><Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Queries notes by a range of numbers and a page, under the ConsultarNfsePorFaixa
        /// operation. It returns every CompNfse of the reply, each rebuilt on its own, or the
        /// reply's messages.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_imperatriz BeltaroConsultarNfse "+VERSAO);

            // ConverteConsultarNfseEnvio carries the provider, the first and last note number of
            // the range, and the page.
            nfse_imperatriz.ConsultarNfseFaixaEnvio envioConvert = ConverteConsultarNfseEnvio(envio);

            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(nfse_imperatriz.ConsultarNfseFaixaEnvio));
            xs.Serialize(stream, envioConvert);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(buffer);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument xmlEnvio = new System.Xml.XmlDocument();
            xmlEnvio.LoadXml(xml);

            // The range query is sent unsigned, with the provider CNPJ choosing the layout.
            string respPrefeitura = Transmite(url, certificado, "ConsultarNfsePorFaixa", xml, CABECALHO, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
            respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
            respPrefeitura = respPrefeitura.Replace("<?xml version=\"1.0\"?>", "");
            nfsecomum.Log.WriteLine("Resposta: " + respPrefeitura);
            XmlDocument xmlResp = new XmlDocument();
            xmlResp.XmlResolver = null;


            try
            {
                // An empty or malformed reply throws here and becomes the E99 answer carrying the
                // parser's message.
                xmlResp.LoadXml(respPrefeitura);
                XmlNodeList xmlCompNota = xmlResp.GetElementsByTagName("CompNfse", "*");

                if (xmlCompNota != null && xmlCompNota.Count > 0)
                {
                    // Each CompNfse of the reply is rebuilt on its own.
                    string notas = "";
                    // Each note's OuterXml is rebuilt separately, so first-match lookups stay
                    // inside that note. The results are concatenated in reply order.
                    foreach (XmlNode xmlNota in xmlCompNota)
                        notas = notas + MontaCompNfse(xmlNota.OuterXml, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" +
                        notas +
                        "</ListaNfse></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    // An empty CNPJ is passed; the result is wrapped in ListaMensagemRetorno under
                    // ConsultarNfseFaixaResposta.
                    respPrefeitura = montaMensagemRetorno(respPrefeitura, "");
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                    + respPrefeitura +
                    "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception ex)
            {
                // Failures while parsing or rebuilding give code E99 with the exception message in
                // Correcao.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_tecnosis</Mensagem><Correcao>" + ex.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
        }
        
        /// <summary>
        /// Cancels one note. Only InfPedidoCancelamento is signed, and only when a certificate is
        /// given. A reply containing any Numero element is taken as success and answered with a
        /// confirmation built from the request itself; otherwise the reply's messages are returned.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_imperatriz BeltaroCancelarNfse "+VERSAO);

            // The converter copies the pedido Id, the note identification and the cancellation
            // code.
            nfse_imperatriz.CancelarNfseEnvio envioConvert = ConverteCancelarNfseEnvio(envio);

            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            XmlSerializer xs = new XmlSerializer(typeof(nfse_imperatriz.CancelarNfseEnvio));
            xs.Serialize(stream, envioConvert);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(buffer);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xml);

            XmlDocument xmlEnvio = new System.Xml.XmlDocument();
            xmlEnvio.LoadXml(xml);

            // xml is refreshed from the DOM only inside this branch. Without a certificate, the
            // unsigned serialized text is sent as it is.
            if (certificado != null) {
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmlEnvio);
                xml = xmlEnvio.OuterXml;
            }

            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xml);

            // The CNPJ inside the note identification, not a provider element, selects the SOAP
            // layout.
            string respPrefeitura = Transmite(url, certificado, "CancelarNfse", xml, CABECALHO, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            respPrefeitura = respPrefeitura.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
            respPrefeitura = respPrefeitura.Replace("<?xml version=\"1.0\"?>", "");
            nfsecomum.Log.WriteLine("Resposta: " + respPrefeitura);
            XmlDocument xmlResp = new XmlDocument();
            xmlResp.XmlResolver = null;

            try
            {
                xmlResp.LoadXml(respPrefeitura);
                XmlNodeList xmlNumeroCancelado = xmlResp.GetElementsByTagName("Numero", "*");

                // Success is decided by the presence of a Numero element anywhere in the reply.
                if (xmlNumeroCancelado != null && xmlNumeroCancelado.Count > 0)
                {
                    // MontaRetCancelamento takes its values from the request and the local clock.
                    // The confirmation therefore repeats what was asked rather than reading fields
                    // from the city's reply.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        MontaRetCancelamento(respPrefeitura, envio) +
                        "</CancelarNfseResposta>";
                }
                else 
                {
                    // An empty CNPJ is passed. The returned MensagemRetorno run is wrapped in
                    // ListaMensagemRetorno under the same declaration and prefixes as the success
                    // case.
                    respPrefeitura = montaMensagemRetorno(respPrefeitura,"");
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                        respPrefeitura +
                        "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch
            {
                // Any failure while reading the reply, an empty reply included, gives the fixed
                // E99 answer.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                    "<MensagemRetorno>" + 
                    "<Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_rpptecnologiaws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro." +
                    "</Correcao></MensagemRetorno></ListaMensagemRetorno>" +
                    "</CancelarNfseResposta>";
            }
        }

        /// <summary>
        /// Copies a generic lot into the city's types. The lot header takes its Id, number,
        /// provider CpfCnpj, registration and the fixed versao 2.04. One declaration is then built
        /// per RPS, for indexes 0 to QuantidadeRps-1. The source ListaRps must hold at least that
        /// many entries, as must ComplementoServicos for any RPS whose ExigibilidadeISS is 4;
        /// otherwise the conversion ends with IndexOutOfRangeException.
        /// </summary>
        public nfse_imperatriz.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_imperatriz.EnviarLoteRpsEnvio dest = new nfse_imperatriz.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_imperatriz.tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = "2.04";
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.Prestador = new nfse_imperatriz.tcIdentificacaoPessoaEmpresa();
            dest.LoteRps.Prestador.CpfCnpj = new nfse_imperatriz.tcCpfCnpj();
            // Only Cnpj is tested; every other value of the source enum becomes Cpf.
            dest.LoteRps.Prestador.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_imperatriz.ItemChoiceType.Cnpj : nfse_imperatriz.ItemChoiceType.Cpf;
            dest.LoteRps.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // QuantidadeRps both sizes the array and bounds the loop; a count of 0 sends an empty
            // ListaRps.
            dest.LoteRps.ListaRps = new nfse_imperatriz.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_imperatriz.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_imperatriz.tcInfDeclaracaoPrestacaoServico();
                // Short aliases for the destination and source declaration, used through the rest
                // of the loop body.
                nfse_imperatriz.tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServicoDest = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServicoOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                InfDeclaracaoPrestacaoServicoDest.Rps = new nfse_imperatriz.tcInfRps();
                nfse_imperatriz.tcInfRps RpsDest = InfDeclaracaoPrestacaoServicoDest.Rps;
                nfsetipos.tcInfRps RpsOrig = InfDeclaracaoPrestacaoServicoOrig.Rps;
				
                InfDeclaracaoPrestacaoServicoDest.Competencia = InfDeclaracaoPrestacaoServicoOrig.Competencia;
                InfDeclaracaoPrestacaoServicoDest.Servico = new nfse_imperatriz.tcDadosServico();
                nfse_imperatriz.tcDadosServico ServicoDest = InfDeclaracaoPrestacaoServicoDest.Servico;
                nfsetipos.tcDadosServico ServicoOrig = InfDeclaracaoPrestacaoServicoOrig.Servico;

                // The declaration takes the Rps Id as its own Id, and the Rps keeps the same
                // value, so both elements carry one identifier.
                InfDeclaracaoPrestacaoServicoDest.Id = RpsOrig.Id;
                RpsDest.Id = RpsOrig.Id;
                RpsDest.IdentificacaoRps = new nfse_imperatriz.tcIdentificacaoRps();
                RpsDest.IdentificacaoRps.Numero = RpsOrig.IdentificacaoRps.Numero;
                RpsDest.IdentificacaoRps.Serie = RpsOrig.IdentificacaoRps.Serie;
                RpsDest.IdentificacaoRps.Tipo = RpsOrig.IdentificacaoRps.Tipo;
                RpsDest.DataEmissao = RpsOrig.DataEmissao;
                RpsDest.Status = RpsOrig.Status;
                // A replaced RPS is optional. When the source has none, RpsSubstituido stays null
                // and is not written.
                if (RpsOrig.RpsSubstituido!=null)
                {
                    RpsDest.RpsSubstituido = new nfse_imperatriz.tcIdentificacaoRps();
                    RpsDest.RpsSubstituido.Numero = RpsOrig.RpsSubstituido.Numero;
                    RpsDest.RpsSubstituido.Serie = RpsOrig.RpsSubstituido.Serie;
                    RpsDest.RpsSubstituido.Tipo = RpsOrig.RpsSubstituido.Tipo;
                }
                // Each XxxSpecified flag is copied along with its value because XmlSerializer
                // writes an optional value-type member only when its Specified flag is true.
                // Copying the value alone would drop it from the XML, and forcing the flag on
                // would write a default 0.
                InfDeclaracaoPrestacaoServicoDest.RegimeEspecialTributacaoSpecified = InfDeclaracaoPrestacaoServicoOrig.RegimeEspecialTributacaoSpecified;
                InfDeclaracaoPrestacaoServicoDest.RegimeEspecialTributacao = InfDeclaracaoPrestacaoServicoOrig.RegimeEspecialTributacao;
                InfDeclaracaoPrestacaoServicoDest.OptanteSimplesNacional = InfDeclaracaoPrestacaoServicoOrig.OptanteSimplesNacional;
                InfDeclaracaoPrestacaoServicoDest.IncentivoFiscal = InfDeclaracaoPrestacaoServicoOrig.IncentivoFiscal;
                // The values follow the same rule. ValorServicos is copied without a flag, while
                // each deduction, tax, retention, rate and discount appears only if its Specified
                // flag was set in the source.
                ServicoDest.Valores = new nfse_imperatriz.tcValoresDeclaracaoServico();
                nfse_imperatriz.tcValoresDeclaracaoServico ValorDest = ServicoDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valorOrig = ServicoOrig.Valores;
                ValorDest.ValorServicos = valorOrig.ValorServicos;
                ValorDest.ValorDeducoes = valorOrig.ValorDeducoes;
                ValorDest.ValorDeducoesSpecified = valorOrig.ValorDeducoesSpecified;
                ValorDest.ValorPis = valorOrig.ValorPis;
                ValorDest.ValorPisSpecified = valorOrig.ValorPisSpecified;
                ValorDest.ValorCofins = valorOrig.ValorCofins;
                ValorDest.ValorCofinsSpecified = valorOrig.ValorCofinsSpecified;
                ValorDest.ValorInss = valorOrig.ValorInss;
                ValorDest.ValorInssSpecified = valorOrig.ValorInssSpecified;
                ValorDest.ValorIr = valorOrig.ValorIr;
                ValorDest.ValorIrSpecified = valorOrig.ValorIrSpecified;
                ValorDest.ValorCsll = valorOrig.ValorCsll;
                ValorDest.ValorCsllSpecified = valorOrig.ValorCsllSpecified;
                ValorDest.OutrasRetencoes = valorOrig.OutrasRetencoes;
                ValorDest.OutrasRetencoesSpecified = valorOrig.OutrasRetencoesSpecified;
                ValorDest.ValorIss = valorOrig.ValorIss;
                ValorDest.ValorIssSpecified = valorOrig.ValorIssSpecified;
                ValorDest.Aliquota = valorOrig.Aliquota;
                ValorDest.AliquotaSpecified = valorOrig.AliquotaSpecified;
                ValorDest.DescontoIncondicionado = valorOrig.DescontoIncondicionado;
                ValorDest.DescontoIncondicionadoSpecified = valorOrig.DescontoIncondicionadoSpecified;
                ValorDest.DescontoCondicionado = valorOrig.DescontoCondicionado;
                ValorDest.DescontoCondicionadoSpecified = valorOrig.DescontoCondicionadoSpecified;

                ServicoDest.IssRetido = ServicoOrig.IssRetido;
                ServicoDest.ResponsavelRetencao = ServicoOrig.ResponsavelRetencao;
                // RetornItemLista accepts both "0702" and "07.02" forms; any code it does not list
                // becomes Item0101.
                ServicoDest.ItemListaServico = RetornItemLista(ServicoOrig.ItemListaServico);
                ServicoDest.CodigoCnaeSpecified = ServicoOrig.CodigoCnaeSpecified;
                ServicoDest.CodigoCnae = ServicoOrig.CodigoCnae;
                ServicoDest.CodigoTributacaoMunicipio = ServicoOrig.CodigoTributacaoMunicipio;
                ServicoDest.Discriminacao = ServicoOrig.Discriminacao;
                ServicoDest.CodigoMunicipio = ServicoOrig.CodigoMunicipio;
                ServicoDest.CodigoPais = ServicoOrig.CodigoPais;
                ServicoDest.ExigibilidadeISS = ServicoOrig.ExigibilidadeISS;
                // MunicipioIncidencia is left out by default. It is written only for
                // ExigibilidadeISS values 1, 6 and 7, using the service's own CodigoMunicipio. For
                // example, a value of 2 leaves the flag false and the element absent.
                ServicoDest.MunicipioIncidenciaSpecified = false;
                if (ServicoOrig.ExigibilidadeISS == 1 ||
                    ServicoOrig.ExigibilidadeISS == 6 ||
                    ServicoOrig.ExigibilidadeISS == 7)
                {
                    ServicoDest.MunicipioIncidenciaSpecified = true;
                    ServicoDest.MunicipioIncidencia = ServicoOrig.CodigoMunicipio;
                }
                ServicoDest.NumeroProcesso = ServicoOrig.NumeroProcesso;
                // Each declaration's provider repeats the lot header's CpfCnpj and registration
                // rather than reading anything from the RPS.
                InfDeclaracaoPrestacaoServicoDest.Prestador = new nfse_imperatriz.tcIdentificacaoPessoaEmpresa();
                InfDeclaracaoPrestacaoServicoDest.Prestador.CpfCnpj = new nfse_imperatriz.tcCpfCnpj();
                InfDeclaracaoPrestacaoServicoDest.Prestador.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_imperatriz.ItemChoiceType.Cnpj : nfse_imperatriz.ItemChoiceType.Cpf;
                InfDeclaracaoPrestacaoServicoDest.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                InfDeclaracaoPrestacaoServicoDest.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                InfDeclaracaoPrestacaoServicoDest.TomadorServico = new nfse_imperatriz.tcDadosTomador();
                nfse_imperatriz.tcDadosTomador TomadorDest = InfDeclaracaoPrestacaoServicoDest.TomadorServico;
                nfsetipos.tcDadosTomador TomadorOrig = InfDeclaracaoPrestacaoServicoOrig.Tomador;
                // Tomador itself must be non-null because it is dereferenced. IdentificacaoTomador
                // and its CpfCnpj are each optional; a missing part stays null and is not written.
                if (TomadorOrig.IdentificacaoTomador != null)
                {
                    TomadorDest.IdentificacaoTomador = new nfse_imperatriz.tcIdentificacaoPessoaEmpresa();
                    if (TomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        TomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_imperatriz.tcCpfCnpj();
                        TomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = TomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_imperatriz.ItemChoiceType.Cnpj : nfse_imperatriz.ItemChoiceType.Cpf;
                        TomadorDest.IdentificacaoTomador.CpfCnpj.Item = TomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    TomadorDest.IdentificacaoTomador.InscricaoMunicipal = TomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                }

                // RazaoSocial is copied as is, null included.
                TomadorDest.RazaoSocial = TomadorOrig.RazaoSocial;

                //Caso o serviço seja prestado no exterior
                if (ServicoOrig.ExigibilidadeISS == 4)
                {
                    // Preencher codigo do pais caso exista na estrutura complementos
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                        ServicoDest.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                }

                // The taker's address is written only when the source has one, and then Uf is
                // required because ToUpper is called on it. "EX" in any case selects the
                // foreign-address form; every other value takes the domestic form through
                // SelecionaUF.
                if (TomadorOrig.Endereco != null)
                {
                    if (TomadorOrig.Endereco.Uf.ToUpper().Equals("EX"))
                    {
                        // The service's municipality and country are copied from the source again.
                        // When the source country is not null, this overwrite replaces any value
                        // taken from ComplementoServicos above.
                        ServicoDest.CodigoMunicipio = ServicoOrig.CodigoMunicipio;

                        if (ServicoOrig.CodigoPais != null)
                            ServicoDest.CodigoPais = ServicoOrig.CodigoPais;

                        nfse_imperatriz.tcEnderecoExterior EnderecoExteriorDest = new nfse_imperatriz.tcEnderecoExterior();
                        // The foreign address carries only the trimmed country code from the
                        // service, so ServicoOrig.CodigoPais must be set whenever Uf is EX; a null
                        // value there throws NullReferenceException.
                        EnderecoExteriorDest.CodigoPais = ServicoOrig.CodigoPais.Trim();
                        TomadorDest.Item = EnderecoExteriorDest;
                    }
                    else
                    {
                        // Domestic address: street fields and CEP are copied, and the state goes
                        // through SelecionaUF, which maps letters it does not know to DF.
                        nfse_imperatriz.tcEndereco EnderecoDest = new nfse_imperatriz.tcEndereco();
                        EnderecoDest.Endereco = TomadorOrig.Endereco.Endereco;
                        EnderecoDest.Numero = TomadorOrig.Endereco.Numero;
                        EnderecoDest.Complemento = TomadorOrig.Endereco.Complemento;
                        EnderecoDest.Bairro = TomadorOrig.Endereco.Bairro;
                        EnderecoDest.CodigoMunicipio = TomadorOrig.Endereco.CodigoMunicipio;
                        EnderecoDest.Uf = SelecionaUF(TomadorOrig.Endereco.Uf);
                        EnderecoDest.Cep = TomadorOrig.Endereco.Cep;
                        TomadorDest.Item = EnderecoDest;
                    }
                }
                // numeroContar counts how many of Telefone and Email are non-null: 0, 1 or 2. It
                // sizes the two parallel arrays that XmlSerializer uses for a choice list, where
                // ItemsElementName[k] names the element written for Items[k].
                int numeroContar = 0;

                // Contato itself is dereferenced, so the source must provide it even when both
                // fields are null. With both null, no contact is written.
                if(TomadorOrig.Contato.Telefone==null && TomadorOrig.Contato.Email==null)
                {
                }
                else if (TomadorOrig.Contato.Telefone != null && TomadorOrig.Contato.Email != null)
                {
                    numeroContar = 2;
                }else
                {
                    numeroContar = 1;
                }

                if (numeroContar != 0)
                {
                    TomadorDest.Contato = new nfse_imperatriz.tcContato();
                    TomadorDest.Contato.Items = new string[numeroContar];
                    TomadorDest.Contato.ItemsElementName = new nfse_imperatriz.ItemsChoiceType[numeroContar];
                    // A telephone, when present, takes slot 0.
                    if (!string.IsNullOrEmpty(TomadorOrig.Contato.Telefone))
                    {
                        TomadorDest.Contato.ItemsElementName[0] = nfse_imperatriz.ItemsChoiceType.Telefone;
                        TomadorDest.Contato.Items[0] = TomadorOrig.Contato.Telefone;
                    }
                    if (!string.IsNullOrEmpty(TomadorOrig.Contato.Email))
                    {
                        // The email takes slot 0 when it is the only contact and slot 1 when a
                        // telephone is also present. For example, telephone and email both set
                        // give Telefone at 0 and Email at 1.
                        if (numeroContar == 1)
                        {
                            TomadorDest.Contato.ItemsElementName[0] = nfse_imperatriz.ItemsChoiceType.Email;
                            TomadorDest.Contato.Items[0] = TomadorOrig.Contato.Email;
                        }
                        else
                        {
                            TomadorDest.Contato.ItemsElementName[1] = nfse_imperatriz.ItemsChoiceType.Email;
                            TomadorDest.Contato.Items[1] = TomadorOrig.Contato.Email;
                        }
                    }
                }
                
            }

            // The returned object is only built, not validated; the schema check happens in
            // BeltaroEnviarLoteRps on the signed XML.
            return dest;
        }

        /// <summary>
        /// Builds the lot query from the provider's CpfCnpj and the protocol; no municipal
        /// registration is copied.
        /// </summary>
        public nfse_imperatriz.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_imperatriz.ConsultarLoteRpsEnvio dest = new nfse_imperatriz.ConsultarLoteRpsEnvio();

            dest.Prestador = new nfse_imperatriz.tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new nfse_imperatriz.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_imperatriz.ItemChoiceType.Cnpj : nfse_imperatriz.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            
            return dest;
        }

        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_imperatriz.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            dest.Situacao = orig.Situacao;
            // orig.Item must be non-null, since its runtime type picks the branch. A type matching
            // none of the tests leaves dest.Item null.
            if (orig.Item.GetType() == typeof(nfse_imperatriz.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_imperatriz.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_imperatriz.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_imperatriz.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_imperatriz.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfsetipos.tcCompNfse[] CompNfseDest = new nfsetipos.tcCompNfse[1];
                CompNfseDest[0] = new nfsetipos.tcCompNfse();
                nfse_imperatriz.ConsultarLoteRpsRespostaListaNfse NfseOrig = (nfse_imperatriz.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                CompNfseDest[0].Nfse = new nfsetipos.tcNfse();
                CompNfseDest[0].Nfse.versao = "2.00";
                CompNfseDest[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_imperatriz.tcInfNfse NFseOrigInfNfse = NfseOrig.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse InfNfseDest = CompNfseDest[0].Nfse.InfNfse;
                //***************************
                //
                // LOTE COM NOTAS
                //
                //***************************
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = CompNfseDest;
            }

            return dest;
        }

        /// <summary>
        /// Copies the provider, with its municipal registration, and the RPS number, series and
        /// type for the by-RPS query.
        /// </summary>
        public nfse_imperatriz.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_imperatriz.ConsultarNfseRpsEnvio dest = new nfse_imperatriz.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_imperatriz.tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new nfse_imperatriz.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_imperatriz.ItemChoiceType.Cnpj : nfse_imperatriz.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_imperatriz.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return dest;
        }

        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_imperatriz.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            // orig.Item must be non-null; its runtime type selects between the message list and
            // the single note.
            if (orig.Item.GetType() == typeof(nfse_imperatriz.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_imperatriz.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_imperatriz.tcCompNfse))
            {
                nfsetipos.tcCompNfse CompNfseDest = new nfsetipos.tcCompNfse();
                CompNfseDest.Nfse = new nfsetipos.tcNfse();
                CompNfseDest.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_imperatriz.tcInfNfse NFseOrigInfNfse = ((nfse_imperatriz.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse InfNfseDest = CompNfseDest.Nfse.InfNfse;
                dest.Item = CompNfseDest;
            }

            return dest;
        }
        /// <summary>
        /// Maps the generic range query; Faixa and Pagina come straight from the source.
        /// </summary>
        public nfse_imperatriz.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            nfse_imperatriz.ConsultarNfseFaixaEnvio dest = new nfse_imperatriz.ConsultarNfseFaixaEnvio();

            dest.Prestador = new nfse_imperatriz.tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new nfse_imperatriz.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_imperatriz.ItemChoiceType.Cnpj : nfse_imperatriz.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_imperatriz.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;

            return dest;
        }

        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_imperatriz.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_imperatriz.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_imperatriz.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_imperatriz.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] CompNfseDest = new nfsetipos.tcCompNfse[1];
                CompNfseDest[0] = new nfsetipos.tcCompNfse();
                nfse_imperatriz.ConsultarNfseFaixaRespostaListaNfse NfseOrig = (nfse_imperatriz.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                CompNfseDest[0].Nfse = new nfsetipos.tcNfse();
                CompNfseDest[0].Nfse.versao = "2.00";
                CompNfseDest[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_imperatriz.tcInfNfse NFseOrigInfNfse = NfseOrig.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse InfNfseDest = CompNfseDest[0].Nfse.InfNfse;
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = CompNfseDest;
            }

            return dest;
        }
        /// <summary>
        /// Copies the cancellation request field by field. The Id copied here is the attribute
        /// named when BeltaroCancelarNfse signs InfPedidoCancelamento.
        /// </summary>
        public nfse_imperatriz.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            nfse_imperatriz.CancelarNfseEnvio dest = new nfse_imperatriz.CancelarNfseEnvio();

            dest.Pedido = new nfse_imperatriz.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento= new nfse_imperatriz.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id= orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_imperatriz.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj=new nfse_imperatriz.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_imperatriz.ItemChoiceType.Cnpj : nfse_imperatriz.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item=orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal=orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero=orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio=orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;

            return dest;
        }
        /// <summary>
        /// Copies code, message and correction for each entry. A null or empty source list returns
        /// early and leaves dest.MensagemRetorno null rather than an empty array.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_imperatriz.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Same copy for lot messages, which also carry the RPS identification. Every source entry
        /// must have IdentificacaoRps, since its fields are read without a null check.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_imperatriz.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Posts one SOAP request and returns the raw reply text. The XML is placed unchanged
        /// inside a CDATA section of nfseDadosMsg, beside a fixed 2.04 header inside nfseCabecMsg.
        /// The reply is returned exactly as the server sends it, so each caller unescapes it
        /// itself.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string xml, string cabecalho, string cnpj)
        {
            string soapenv = "";

            // The per-CNPJ configuration value layoutMarituba is compared after Trim and ToLower,
            // so "Sim" or " SIM " also select the alternative namespace; any other value selects
            // the default one. The same lookup is repeated below to pick the SOAPAction host.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "layoutMarituba").Trim().ToLower().Equals("sim"))
            {
                soapenv = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://ws.taxtecnologia.com.br/marituba-pa/nfseserv/webservice/nfse.wsdl\">";
            }
            else
            {
                soapenv = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse-ma-imperatriz.portalfacil.com.br/nfseserv/webservice/nfse.wsdl\">";
            }
            // Only the operation name varies in the body; for example, RecepcionarLoteRps becomes
            // the element nfse:RecepcionarLoteRpsRequest, inside an empty SOAP header and the
            // body.
            string soapxml = soapenv +
                "<soapenv:Header/><soapenv:Body><nfse:" + operacao + "Request><nfseCabecMsg><![CDATA[<cabecalho versao=\"2.04\"><versaoDados>2.04</versaoDados></cabecalho>]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" +
                xml + "]]></nfseDadosMsg></nfse:" + operacao + "Request></soapenv:Body></soapenv:Envelope>";

            nfsecomum.Log.WriteLine("URL DO SOAP: " + url);
            nfsecomum.Log.WriteLine("SOAP Enviado\r\n" + soapxml);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The client certificate and the server check are set up only for https; a plain http
            // URL goes out without either. The callback assignment replaces any callback set
            // earlier in the process.
            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                request.ClientCertificates.Add(certificado);
            }
            // POST with text/xml and a SOAPAction header, the form a SOAP 1.1 service expects.
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            string urlWebServico = "";

            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "layoutMarituba").Trim().ToLower().Equals("sim"))
            {
                urlWebServico = "http://ws.taxtecnologia.com.br/marituba-pa/nfseserv/webservice/servicos#" + operacao;
            }
            else
            {
                urlWebServico = "http://nfse-ma-imperatriz.portalfacil.com.br/nfseserv/webservice/servicos#" + operacao;
            }
            
            // The SOAPAction is the service address followed by "#" and the operation name, with
            // the host chosen by the same layoutMarituba setting as the envelope.
            request.Headers.Add("SOAPAction", urlWebServico);

            // ContentLength must be the byte count, not the character count. Text with accents
            // such as "ç" takes two bytes in UTF-8, so a 10-character string with one "ç" needs 11
            // bytes.
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] bytes = encoding.GetBytes(soapxml);

            request.ContentLength = bytes.Length;
            // The body is written outside the try, so a connection or TLS failure here throws to
            // the caller instead of producing an empty reply.
            Stream stream = request.GetRequestStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();
            string respPrefeitura = "";
            try
            {
                // GetResponse throws WebException for HTTP error statuses as well as for network
                // errors. A SOAP fault returned with status 500 is therefore logged here, its body
                // is not read, and the method returns an empty string, which every caller's
                // LoadXml rejects.
                WebResponse resposta = request.GetResponse();
                StreamReader sr = new StreamReader(resposta.GetResponseStream());
                respPrefeitura = sr.ReadToEnd();
                sr.Close();
            }
            catch (WebException ex)
            {
                nfsecomum.Log.WriteLine("WebException: " + ex.Message);
            }
            return respPrefeitura;
        }

        /// <summary>
        /// Drops the first four characters of numbers longer than nine characters. For example,
        /// "1234567890" (10 characters) becomes "567890", while "123456789" is returned unchanged;
        /// a null argument throws.
        /// </summary>
        private string FormataNumero(string psnumero)
        {
            if (psnumero.Length > 9)
            {
                return psnumero.Substring(4);
            }
            else
            {
                return psnumero;
            }
        }

        /// <summary>
        /// Maps a service-list code to the enum value, accepting each code either as four digits
        /// ("1401") or with a dot ("14.01"). Matching is exact, so "7.02" or "0702 " with a
        /// trailing space matches nothing.
        /// </summary>
        public nfse_imperatriz.tsItemListaServico RetornItemLista(string itemlista)
        {
            // Codes absent from both lists, such as 0301, 0714, 0715, 1301 and 1707, reach the
            // default. A null string does too, since a switch on null matches only default.
            switch (itemlista)
            {
                case "0101":
                    return nfse_imperatriz.tsItemListaServico.Item0101;
                case "0102":
                    return nfse_imperatriz.tsItemListaServico.Item0102;
                case "0103":
                    return nfse_imperatriz.tsItemListaServico.Item0103;
                case "0104":
                    return nfse_imperatriz.tsItemListaServico.Item0104;
                case "0105":
                    return nfse_imperatriz.tsItemListaServico.Item0105;
                case "0106":
                    return nfse_imperatriz.tsItemListaServico.Item0106;
                case "0107":
                    return nfse_imperatriz.tsItemListaServico.Item0107;
                case "0108":
                    return nfse_imperatriz.tsItemListaServico.Item0108;
                case "0201":
                    return nfse_imperatriz.tsItemListaServico.Item0201;
                case "0302":
                    return nfse_imperatriz.tsItemListaServico.Item0302;
                case "0303":
                    return nfse_imperatriz.tsItemListaServico.Item0303;
                case "0304":
                    return nfse_imperatriz.tsItemListaServico.Item0304;
                case "0305":
                    return nfse_imperatriz.tsItemListaServico.Item0305;
                case "0401":
                    return nfse_imperatriz.tsItemListaServico.Item0401;
                case "0402":
                    return nfse_imperatriz.tsItemListaServico.Item0402;
                case "0403":
                    return nfse_imperatriz.tsItemListaServico.Item0403;
                case "0404":
                    return nfse_imperatriz.tsItemListaServico.Item0404;
                case "0405":
                    return nfse_imperatriz.tsItemListaServico.Item0405;
                case "0406":
                    return nfse_imperatriz.tsItemListaServico.Item0406;
                case "0407":
                    return nfse_imperatriz.tsItemListaServico.Item0407;
                case "0408":
                    return nfse_imperatriz.tsItemListaServico.Item0408;
                case "0409":
                    return nfse_imperatriz.tsItemListaServico.Item0409;
                case "0410":
                    return nfse_imperatriz.tsItemListaServico.Item0410;
                case "0411":
                    return nfse_imperatriz.tsItemListaServico.Item0411;
                case "0412":
                    return nfse_imperatriz.tsItemListaServico.Item0412;
                case "0413":
                    return nfse_imperatriz.tsItemListaServico.Item0413;
                case "0414":
                    return nfse_imperatriz.tsItemListaServico.Item0414;
                case "0415":
                    return nfse_imperatriz.tsItemListaServico.Item0415;
                case "0416":
                    return nfse_imperatriz.tsItemListaServico.Item0416;
                case "0417":
                    return nfse_imperatriz.tsItemListaServico.Item0417;
                case "0418":
                    return nfse_imperatriz.tsItemListaServico.Item0418;
                case "0419":
                    return nfse_imperatriz.tsItemListaServico.Item0419;
                case "0420":
                    return nfse_imperatriz.tsItemListaServico.Item0420;
                case "0421":
                    return nfse_imperatriz.tsItemListaServico.Item0421;
                case "0422":
                    return nfse_imperatriz.tsItemListaServico.Item0422;
                case "0423":
                    return nfse_imperatriz.tsItemListaServico.Item0423;
                case "0501":
                    return nfse_imperatriz.tsItemListaServico.Item0501;
                case "0502":
                    return nfse_imperatriz.tsItemListaServico.Item0502;
                case "0503":
                    return nfse_imperatriz.tsItemListaServico.Item0503;
                case "0504":
                    return nfse_imperatriz.tsItemListaServico.Item0504;
                case "0505":
                    return nfse_imperatriz.tsItemListaServico.Item0505;
                case "0506":
                    return nfse_imperatriz.tsItemListaServico.Item0506;
                case "0507":
                    return nfse_imperatriz.tsItemListaServico.Item0507;
                case "0508":
                    return nfse_imperatriz.tsItemListaServico.Item0508;
                case "0509":
                    return nfse_imperatriz.tsItemListaServico.Item0509;
                case "0601":
                    return nfse_imperatriz.tsItemListaServico.Item0601;
                case "0602":
                    return nfse_imperatriz.tsItemListaServico.Item0602;
                case "0603":
                    return nfse_imperatriz.tsItemListaServico.Item0603;
                case "0604":
                    return nfse_imperatriz.tsItemListaServico.Item0604;
                case "0605":
                    return nfse_imperatriz.tsItemListaServico.Item0605;
                case "0701":
                    return nfse_imperatriz.tsItemListaServico.Item0701;
                case "0702":
                    return nfse_imperatriz.tsItemListaServico.Item0702;
                case "0703":
                    return nfse_imperatriz.tsItemListaServico.Item0703;
                case "0704":
                    return nfse_imperatriz.tsItemListaServico.Item0704;
                case "0705":
                    return nfse_imperatriz.tsItemListaServico.Item0705;
                case "0706":
                    return nfse_imperatriz.tsItemListaServico.Item0706;
                case "0707":
                    return nfse_imperatriz.tsItemListaServico.Item0707;
                case "0708":
                    return nfse_imperatriz.tsItemListaServico.Item0708;
                case "0709":
                    return nfse_imperatriz.tsItemListaServico.Item0709;
                case "0710":
                    return nfse_imperatriz.tsItemListaServico.Item0710;
                case "0711":
                    return nfse_imperatriz.tsItemListaServico.Item0711;
                case "0712":
                    return nfse_imperatriz.tsItemListaServico.Item0712;
                case "0713":
                    return nfse_imperatriz.tsItemListaServico.Item0713;
                case "0716":
                    return nfse_imperatriz.tsItemListaServico.Item0716;
                case "0717":
                    return nfse_imperatriz.tsItemListaServico.Item0717;
                case "0718":
                    return nfse_imperatriz.tsItemListaServico.Item0718;
                case "0719":
                    return nfse_imperatriz.tsItemListaServico.Item0719;
                case "0720":
                    return nfse_imperatriz.tsItemListaServico.Item0720;
                case "0721":
                    return nfse_imperatriz.tsItemListaServico.Item0721;
                case "0722":
                    return nfse_imperatriz.tsItemListaServico.Item0722;
                case "0801":
                    return nfse_imperatriz.tsItemListaServico.Item0801;
                case "0802":
                    return nfse_imperatriz.tsItemListaServico.Item0802;
                case "0901":
                    return nfse_imperatriz.tsItemListaServico.Item0901;
                case "0902":
                    return nfse_imperatriz.tsItemListaServico.Item0902;
                case "0903":
                    return nfse_imperatriz.tsItemListaServico.Item0903;
                case "1001":
                    return nfse_imperatriz.tsItemListaServico.Item1001;
                case "1002":
                    return nfse_imperatriz.tsItemListaServico.Item1002;
                case "1003":
                    return nfse_imperatriz.tsItemListaServico.Item1003;
                case "1004":
                    return nfse_imperatriz.tsItemListaServico.Item1004;
                case "1005":
                    return nfse_imperatriz.tsItemListaServico.Item1005;
                case "1006":
                    return nfse_imperatriz.tsItemListaServico.Item1006;
                case "1007":
                    return nfse_imperatriz.tsItemListaServico.Item1007;
                case "1008":
                    return nfse_imperatriz.tsItemListaServico.Item1008;
                case "1009":
                    return nfse_imperatriz.tsItemListaServico.Item1009;
                case "1010":
                    return nfse_imperatriz.tsItemListaServico.Item1010;
                case "1101":
                    return nfse_imperatriz.tsItemListaServico.Item1101;
                case "1102":
                    return nfse_imperatriz.tsItemListaServico.Item1102;
                case "1103":
                    return nfse_imperatriz.tsItemListaServico.Item1103;
                case "1104":
                    return nfse_imperatriz.tsItemListaServico.Item1104;
                case "1201":
                    return nfse_imperatriz.tsItemListaServico.Item1201;
                case "1202":
                    return nfse_imperatriz.tsItemListaServico.Item1202;
                case "1203":
                    return nfse_imperatriz.tsItemListaServico.Item1203;
                case "1204":
                    return nfse_imperatriz.tsItemListaServico.Item1204;
                case "1205":
                    return nfse_imperatriz.tsItemListaServico.Item1205;
                case "1206":
                    return nfse_imperatriz.tsItemListaServico.Item1206;
                case "1207":
                    return nfse_imperatriz.tsItemListaServico.Item1207;
                case "1208":
                    return nfse_imperatriz.tsItemListaServico.Item1208;
                case "1209":
                    return nfse_imperatriz.tsItemListaServico.Item1209;
                case "1210":
                    return nfse_imperatriz.tsItemListaServico.Item1210;
                case "1211":
                    return nfse_imperatriz.tsItemListaServico.Item1211;
                case "1212":
                    return nfse_imperatriz.tsItemListaServico.Item1212;
                case "1213":
                    return nfse_imperatriz.tsItemListaServico.Item1213;
                case "1214":
                    return nfse_imperatriz.tsItemListaServico.Item1214;
                case "1215":
                    return nfse_imperatriz.tsItemListaServico.Item1215;
                case "1216":
                    return nfse_imperatriz.tsItemListaServico.Item1216;
                case "1217":
                    return nfse_imperatriz.tsItemListaServico.Item1217;
                case "1302":
                    return nfse_imperatriz.tsItemListaServico.Item1302;
                case "1303":
                    return nfse_imperatriz.tsItemListaServico.Item1303;
                case "1304":
                    return nfse_imperatriz.tsItemListaServico.Item1304;
                case "1305":
                    return nfse_imperatriz.tsItemListaServico.Item1305;
                case "1401":
                    return nfse_imperatriz.tsItemListaServico.Item1401;
                case "1402":
                    return nfse_imperatriz.tsItemListaServico.Item1402;
                case "1403":
                    return nfse_imperatriz.tsItemListaServico.Item1403;
                case "1404":
                    return nfse_imperatriz.tsItemListaServico.Item1404;
                case "1405":
                    return nfse_imperatriz.tsItemListaServico.Item1405;
                case "1406":
                    return nfse_imperatriz.tsItemListaServico.Item1406;
                case "1407":
                    return nfse_imperatriz.tsItemListaServico.Item1407;
                case "1408":
                    return nfse_imperatriz.tsItemListaServico.Item1408;
                case "1409":
                    return nfse_imperatriz.tsItemListaServico.Item1409;
                case "1410":
                    return nfse_imperatriz.tsItemListaServico.Item1410;
                case "1411":
                    return nfse_imperatriz.tsItemListaServico.Item1411;
                case "1412":
                    return nfse_imperatriz.tsItemListaServico.Item1412;
                case "1413":
                    return nfse_imperatriz.tsItemListaServico.Item1413;
                case "1501":
                    return nfse_imperatriz.tsItemListaServico.Item1501;
                case "1502":
                    return nfse_imperatriz.tsItemListaServico.Item1502;
                case "1503":
                    return nfse_imperatriz.tsItemListaServico.Item1503;
                case "1504":
                    return nfse_imperatriz.tsItemListaServico.Item1504;
                case "1505":
                    return nfse_imperatriz.tsItemListaServico.Item1505;
                case "1506":
                    return nfse_imperatriz.tsItemListaServico.Item1506;
                case "1507":
                    return nfse_imperatriz.tsItemListaServico.Item1507;
                case "1508":
                    return nfse_imperatriz.tsItemListaServico.Item1508;
                case "1509":
                    return nfse_imperatriz.tsItemListaServico.Item1509;
                case "1510":
                    return nfse_imperatriz.tsItemListaServico.Item1510;
                case "1511":
                    return nfse_imperatriz.tsItemListaServico.Item1511;
                case "1512":
                    return nfse_imperatriz.tsItemListaServico.Item1512;
                case "1513":
                    return nfse_imperatriz.tsItemListaServico.Item1513;
                case "1514":
                    return nfse_imperatriz.tsItemListaServico.Item1514;
                case "1515":
                    return nfse_imperatriz.tsItemListaServico.Item1515;
                case "1516":
                    return nfse_imperatriz.tsItemListaServico.Item1516;
                case "1517":
                    return nfse_imperatriz.tsItemListaServico.Item1517;
                case "1518":
                    return nfse_imperatriz.tsItemListaServico.Item1518;
                case "1601":
                    return nfse_imperatriz.tsItemListaServico.Item1601;
                case "1701":
                    return nfse_imperatriz.tsItemListaServico.Item1701;
                case "1702":
                    return nfse_imperatriz.tsItemListaServico.Item1702;
                case "1703":
                    return nfse_imperatriz.tsItemListaServico.Item1703;
                case "1704":
                    return nfse_imperatriz.tsItemListaServico.Item1704;
                case "1705":
                    return nfse_imperatriz.tsItemListaServico.Item1705;
                case "1706":
                    return nfse_imperatriz.tsItemListaServico.Item1706;
                case "1708":
                    return nfse_imperatriz.tsItemListaServico.Item1708;
                case "1709":
                    return nfse_imperatriz.tsItemListaServico.Item1709;
                case "1710":
                    return nfse_imperatriz.tsItemListaServico.Item1710;
                case "1711":
                    return nfse_imperatriz.tsItemListaServico.Item1711;
                case "1712":
                    return nfse_imperatriz.tsItemListaServico.Item1712;
                case "1713":
                    return nfse_imperatriz.tsItemListaServico.Item1713;
                case "1714":
                    return nfse_imperatriz.tsItemListaServico.Item1714;
                case "1715":
                    return nfse_imperatriz.tsItemListaServico.Item1715;
                case "1716":
                    return nfse_imperatriz.tsItemListaServico.Item1716;
                case "1717":
                    return nfse_imperatriz.tsItemListaServico.Item1717;
                case "1718":
                    return nfse_imperatriz.tsItemListaServico.Item1718;
                case "1719":
                    return nfse_imperatriz.tsItemListaServico.Item1719;
                case "1720":
                    return nfse_imperatriz.tsItemListaServico.Item1720;
                case "1721":
                    return nfse_imperatriz.tsItemListaServico.Item1721;
                case "1722":
                    return nfse_imperatriz.tsItemListaServico.Item1722;
                case "1723":
                    return nfse_imperatriz.tsItemListaServico.Item1723;
                case "1724":
                    return nfse_imperatriz.tsItemListaServico.Item1724;
                case "1801":
                    return nfse_imperatriz.tsItemListaServico.Item1801;
                case "1901":
                    return nfse_imperatriz.tsItemListaServico.Item1901;
                case "2001":
                    return nfse_imperatriz.tsItemListaServico.Item2001;
                case "2002":
                    return nfse_imperatriz.tsItemListaServico.Item2002;
                case "2003":
                    return nfse_imperatriz.tsItemListaServico.Item2003;
                case "2101":
                    return nfse_imperatriz.tsItemListaServico.Item2101;
                case "2201":
                    return nfse_imperatriz.tsItemListaServico.Item2201;
                case "2301":
                    return nfse_imperatriz.tsItemListaServico.Item2301;
                case "2401":
                    return nfse_imperatriz.tsItemListaServico.Item2401;
                case "2501":
                    return nfse_imperatriz.tsItemListaServico.Item2501;
                case "2502":
                    return nfse_imperatriz.tsItemListaServico.Item2502;
                case "2503":
                    return nfse_imperatriz.tsItemListaServico.Item2503;
                case "2504":
                    return nfse_imperatriz.tsItemListaServico.Item2504;
                case "2601":
                    return nfse_imperatriz.tsItemListaServico.Item2601;
                case "2701":
                    return nfse_imperatriz.tsItemListaServico.Item2701;
                case "2801":
                    return nfse_imperatriz.tsItemListaServico.Item2801;
                case "2901":
                    return nfse_imperatriz.tsItemListaServico.Item2901;
                case "3001":
                    return nfse_imperatriz.tsItemListaServico.Item3001;
                case "3101":
                    return nfse_imperatriz.tsItemListaServico.Item3101;
                case "3201":
                    return nfse_imperatriz.tsItemListaServico.Item3201;
                case "3301":
                    return nfse_imperatriz.tsItemListaServico.Item3301;
                case "3401":
                    return nfse_imperatriz.tsItemListaServico.Item3401;
                case "3501":
                    return nfse_imperatriz.tsItemListaServico.Item3501;
                case "3601":
                    return nfse_imperatriz.tsItemListaServico.Item3601;
                case "3701":
                    return nfse_imperatriz.tsItemListaServico.Item3701;
                case "3801":
                    return nfse_imperatriz.tsItemListaServico.Item3801;
                case "3901":
                    return nfse_imperatriz.tsItemListaServico.Item3901;
                case "4001":
                    return nfse_imperatriz.tsItemListaServico.Item4001;
                // The dotted forms repeat the same mapping; for example, "04.03" returns Item0403
                // exactly as "0403" does.
                case "01.01":
                    return nfse_imperatriz.tsItemListaServico.Item0101;
                case "01.02":
                    return nfse_imperatriz.tsItemListaServico.Item0102;
                case "01.03":
                    return nfse_imperatriz.tsItemListaServico.Item0103;
                case "01.04":
                    return nfse_imperatriz.tsItemListaServico.Item0104;
                case "01.05":
                    return nfse_imperatriz.tsItemListaServico.Item0105;
                case "01.06":
                    return nfse_imperatriz.tsItemListaServico.Item0106;
                case "01.07":
                    return nfse_imperatriz.tsItemListaServico.Item0107;
                case "01.08":
                    return nfse_imperatriz.tsItemListaServico.Item0108;
                case "02.01":
                    return nfse_imperatriz.tsItemListaServico.Item0201;
                case "03.02":
                    return nfse_imperatriz.tsItemListaServico.Item0302;
                case "03.03":
                    return nfse_imperatriz.tsItemListaServico.Item0303;
                case "03.04":
                    return nfse_imperatriz.tsItemListaServico.Item0304;
                case "03.05":
                    return nfse_imperatriz.tsItemListaServico.Item0305;
                case "04.01":
                    return nfse_imperatriz.tsItemListaServico.Item0401;
                case "04.02":
                    return nfse_imperatriz.tsItemListaServico.Item0402;
                case "04.03":
                    return nfse_imperatriz.tsItemListaServico.Item0403;
                case "04.04":
                    return nfse_imperatriz.tsItemListaServico.Item0404;
                case "04.05":
                    return nfse_imperatriz.tsItemListaServico.Item0405;
                case "04.06":
                    return nfse_imperatriz.tsItemListaServico.Item0406;
                case "04.07":
                    return nfse_imperatriz.tsItemListaServico.Item0407;
                case "04.08":
                    return nfse_imperatriz.tsItemListaServico.Item0408;
                case "04.09":
                    return nfse_imperatriz.tsItemListaServico.Item0409;
                case "04.10":
                    return nfse_imperatriz.tsItemListaServico.Item0410;
                case "04.11":
                    return nfse_imperatriz.tsItemListaServico.Item0411;
                case "04.12":
                    return nfse_imperatriz.tsItemListaServico.Item0412;
                case "04.13":
                    return nfse_imperatriz.tsItemListaServico.Item0413;
                case "04.14":
                    return nfse_imperatriz.tsItemListaServico.Item0414;
                case "04.15":
                    return nfse_imperatriz.tsItemListaServico.Item0415;
                case "04.16":
                    return nfse_imperatriz.tsItemListaServico.Item0416;
                case "04.17":
                    return nfse_imperatriz.tsItemListaServico.Item0417;
                case "04.18":
                    return nfse_imperatriz.tsItemListaServico.Item0418;
                case "04.19":
                    return nfse_imperatriz.tsItemListaServico.Item0419;
                case "04.20":
                    return nfse_imperatriz.tsItemListaServico.Item0420;
                case "04.21":
                    return nfse_imperatriz.tsItemListaServico.Item0421;
                case "04.22":
                    return nfse_imperatriz.tsItemListaServico.Item0422;
                case "04.23":
                    return nfse_imperatriz.tsItemListaServico.Item0423;
                case "05.01":
                    return nfse_imperatriz.tsItemListaServico.Item0501;
                case "05.02":
                    return nfse_imperatriz.tsItemListaServico.Item0502;
                case "05.03":
                    return nfse_imperatriz.tsItemListaServico.Item0503;
                case "05.04":
                    return nfse_imperatriz.tsItemListaServico.Item0504;
                case "05.05":
                    return nfse_imperatriz.tsItemListaServico.Item0505;
                case "05.06":
                    return nfse_imperatriz.tsItemListaServico.Item0506;
                case "05.07":
                    return nfse_imperatriz.tsItemListaServico.Item0507;
                case "05.08":
                    return nfse_imperatriz.tsItemListaServico.Item0508;
                case "05.09":
                    return nfse_imperatriz.tsItemListaServico.Item0509;
                case "06.01":
                    return nfse_imperatriz.tsItemListaServico.Item0601;
                case "06.02":
                    return nfse_imperatriz.tsItemListaServico.Item0602;
                case "06.03":
                    return nfse_imperatriz.tsItemListaServico.Item0603;
                case "06.04":
                    return nfse_imperatriz.tsItemListaServico.Item0604;
                case "06.05":
                    return nfse_imperatriz.tsItemListaServico.Item0605;
                case "07.01":
                    return nfse_imperatriz.tsItemListaServico.Item0701;
                case "07.02":
                    return nfse_imperatriz.tsItemListaServico.Item0702;
                case "07.03":
                    return nfse_imperatriz.tsItemListaServico.Item0703;
                case "07.04":
                    return nfse_imperatriz.tsItemListaServico.Item0704;
                case "07.05":
                    return nfse_imperatriz.tsItemListaServico.Item0705;
                case "07.06":
                    return nfse_imperatriz.tsItemListaServico.Item0706;
                case "07.07":
                    return nfse_imperatriz.tsItemListaServico.Item0707;
                case "07.08":
                    return nfse_imperatriz.tsItemListaServico.Item0708;
                case "07.09":
                    return nfse_imperatriz.tsItemListaServico.Item0709;
                case "07.10":
                    return nfse_imperatriz.tsItemListaServico.Item0710;
                case "07.11":
                    return nfse_imperatriz.tsItemListaServico.Item0711;
                case "07.12":
                    return nfse_imperatriz.tsItemListaServico.Item0712;
                case "07.13":
                    return nfse_imperatriz.tsItemListaServico.Item0713;
                case "07.16":
                    return nfse_imperatriz.tsItemListaServico.Item0716;
                case "07.17":
                    return nfse_imperatriz.tsItemListaServico.Item0717;
                case "07.18":
                    return nfse_imperatriz.tsItemListaServico.Item0718;
                case "07.19":
                    return nfse_imperatriz.tsItemListaServico.Item0719;
                case "07.20":
                    return nfse_imperatriz.tsItemListaServico.Item0720;
                case "07.21":
                    return nfse_imperatriz.tsItemListaServico.Item0721;
                case "07.22":
                    return nfse_imperatriz.tsItemListaServico.Item0722;
                case "08.01":
                    return nfse_imperatriz.tsItemListaServico.Item0801;
                case "08.02":
                    return nfse_imperatriz.tsItemListaServico.Item0802;
                case "09.01":
                    return nfse_imperatriz.tsItemListaServico.Item0901;
                case "09.02":
                    return nfse_imperatriz.tsItemListaServico.Item0902;
                case "09.03":
                    return nfse_imperatriz.tsItemListaServico.Item0903;
                case "10.01":
                    return nfse_imperatriz.tsItemListaServico.Item1001;
                case "10.02":
                    return nfse_imperatriz.tsItemListaServico.Item1002;
                case "10.03":
                    return nfse_imperatriz.tsItemListaServico.Item1003;
                case "10.04":
                    return nfse_imperatriz.tsItemListaServico.Item1004;
                case "10.05":
                    return nfse_imperatriz.tsItemListaServico.Item1005;
                case "10.06":
                    return nfse_imperatriz.tsItemListaServico.Item1006;
                case "10.07":
                    return nfse_imperatriz.tsItemListaServico.Item1007;
                case "10.08":
                    return nfse_imperatriz.tsItemListaServico.Item1008;
                case "10.09":
                    return nfse_imperatriz.tsItemListaServico.Item1009;
                case "10.10":
                    return nfse_imperatriz.tsItemListaServico.Item1010;
                case "11.01":
                    return nfse_imperatriz.tsItemListaServico.Item1101;
                case "11.02":
                    return nfse_imperatriz.tsItemListaServico.Item1102;
                case "11.03":
                    return nfse_imperatriz.tsItemListaServico.Item1103;
                case "11.04":
                    return nfse_imperatriz.tsItemListaServico.Item1104;
                case "12.01":
                    return nfse_imperatriz.tsItemListaServico.Item1201;
                case "12.02":
                    return nfse_imperatriz.tsItemListaServico.Item1202;
                case "12.03":
                    return nfse_imperatriz.tsItemListaServico.Item1203;
                case "12.04":
                    return nfse_imperatriz.tsItemListaServico.Item1204;
                case "12.05":
                    return nfse_imperatriz.tsItemListaServico.Item1205;
                case "12.06":
                    return nfse_imperatriz.tsItemListaServico.Item1206;
                case "12.07":
                    return nfse_imperatriz.tsItemListaServico.Item1207;
                case "12.08":
                    return nfse_imperatriz.tsItemListaServico.Item1208;
                case "12.09":
                    return nfse_imperatriz.tsItemListaServico.Item1209;
                case "12.10":
                    return nfse_imperatriz.tsItemListaServico.Item1210;
                case "12.11":
                    return nfse_imperatriz.tsItemListaServico.Item1211;
                case "12.12":
                    return nfse_imperatriz.tsItemListaServico.Item1212;
                case "12.13":
                    return nfse_imperatriz.tsItemListaServico.Item1213;
                case "12.14":
                    return nfse_imperatriz.tsItemListaServico.Item1214;
                case "12.15":
                    return nfse_imperatriz.tsItemListaServico.Item1215;
                case "12.16":
                    return nfse_imperatriz.tsItemListaServico.Item1216;
                case "12.17":
                    return nfse_imperatriz.tsItemListaServico.Item1217;
                case "13.02":
                    return nfse_imperatriz.tsItemListaServico.Item1302;
                case "13.03":
                    return nfse_imperatriz.tsItemListaServico.Item1303;
                case "13.04":
                    return nfse_imperatriz.tsItemListaServico.Item1304;
                case "13.05":
                    return nfse_imperatriz.tsItemListaServico.Item1305;
                case "14.01":
                    return nfse_imperatriz.tsItemListaServico.Item1401;
                case "14.02":
                    return nfse_imperatriz.tsItemListaServico.Item1402;
                case "14.03":
                    return nfse_imperatriz.tsItemListaServico.Item1403;
                case "14.04":
                    return nfse_imperatriz.tsItemListaServico.Item1404;
                case "14.05":
                    return nfse_imperatriz.tsItemListaServico.Item1405;
                case "14.06":
                    return nfse_imperatriz.tsItemListaServico.Item1406;
                case "14.07":
                    return nfse_imperatriz.tsItemListaServico.Item1407;
                case "14.08":
                    return nfse_imperatriz.tsItemListaServico.Item1408;
                case "14.09":
                    return nfse_imperatriz.tsItemListaServico.Item1409;
                case "14.10":
                    return nfse_imperatriz.tsItemListaServico.Item1410;
                case "14.11":
                    return nfse_imperatriz.tsItemListaServico.Item1411;
                case "14.12":
                    return nfse_imperatriz.tsItemListaServico.Item1412;
                case "14.13":
                    return nfse_imperatriz.tsItemListaServico.Item1413;
                case "15.01":
                    return nfse_imperatriz.tsItemListaServico.Item1501;
                case "15.02":
                    return nfse_imperatriz.tsItemListaServico.Item1502;
                case "15.03":
                    return nfse_imperatriz.tsItemListaServico.Item1503;
                case "15.04":
                    return nfse_imperatriz.tsItemListaServico.Item1504;
                case "15.05":
                    return nfse_imperatriz.tsItemListaServico.Item1505;
                case "15.06":
                    return nfse_imperatriz.tsItemListaServico.Item1506;
                case "15.07":
                    return nfse_imperatriz.tsItemListaServico.Item1507;
                case "15.08":
                    return nfse_imperatriz.tsItemListaServico.Item1508;
                case "15.09":
                    return nfse_imperatriz.tsItemListaServico.Item1509;
                case "15.10":
                    return nfse_imperatriz.tsItemListaServico.Item1510;
                case "15.11":
                    return nfse_imperatriz.tsItemListaServico.Item1511;
                case "15.12":
                    return nfse_imperatriz.tsItemListaServico.Item1512;
                case "15.13":
                    return nfse_imperatriz.tsItemListaServico.Item1513;
                case "15.14":
                    return nfse_imperatriz.tsItemListaServico.Item1514;
                case "15.15":
                    return nfse_imperatriz.tsItemListaServico.Item1515;
                case "15.16":
                    return nfse_imperatriz.tsItemListaServico.Item1516;
                case "15.17":
                    return nfse_imperatriz.tsItemListaServico.Item1517;
                case "15.18":
                    return nfse_imperatriz.tsItemListaServico.Item1518;
                case "16.01":
                    return nfse_imperatriz.tsItemListaServico.Item1601;
                case "17.01":
                    return nfse_imperatriz.tsItemListaServico.Item1701;
                case "17.02":
                    return nfse_imperatriz.tsItemListaServico.Item1702;
                case "17.03":
                    return nfse_imperatriz.tsItemListaServico.Item1703;
                case "17.04":
                    return nfse_imperatriz.tsItemListaServico.Item1704;
                case "17.05":
                    return nfse_imperatriz.tsItemListaServico.Item1705;
                case "17.06":
                    return nfse_imperatriz.tsItemListaServico.Item1706;
                case "17.08":
                    return nfse_imperatriz.tsItemListaServico.Item1708;
                case "17.09":
                    return nfse_imperatriz.tsItemListaServico.Item1709;
                case "17.10":
                    return nfse_imperatriz.tsItemListaServico.Item1710;
                case "17.11":
                    return nfse_imperatriz.tsItemListaServico.Item1711;
                case "17.12":
                    return nfse_imperatriz.tsItemListaServico.Item1712;
                case "17.13":
                    return nfse_imperatriz.tsItemListaServico.Item1713;
                case "17.14":
                    return nfse_imperatriz.tsItemListaServico.Item1714;
                case "17.15":
                    return nfse_imperatriz.tsItemListaServico.Item1715;
                case "17.16":
                    return nfse_imperatriz.tsItemListaServico.Item1716;
                case "17.17":
                    return nfse_imperatriz.tsItemListaServico.Item1717;
                case "17.18":
                    return nfse_imperatriz.tsItemListaServico.Item1718;
                case "17.19":
                    return nfse_imperatriz.tsItemListaServico.Item1719;
                case "17.20":
                    return nfse_imperatriz.tsItemListaServico.Item1720;
                case "17.21":
                    return nfse_imperatriz.tsItemListaServico.Item1721;
                case "17.22":
                    return nfse_imperatriz.tsItemListaServico.Item1722;
                case "17.23":
                    return nfse_imperatriz.tsItemListaServico.Item1723;
                case "17.24":
                    return nfse_imperatriz.tsItemListaServico.Item1724;
                case "18.01":
                    return nfse_imperatriz.tsItemListaServico.Item1801;
                case "19.01":
                    return nfse_imperatriz.tsItemListaServico.Item1901;
                case "20.01":
                    return nfse_imperatriz.tsItemListaServico.Item2001;
                case "20.02":
                    return nfse_imperatriz.tsItemListaServico.Item2002;
                case "20.03":
                    return nfse_imperatriz.tsItemListaServico.Item2003;
                case "21.01":
                    return nfse_imperatriz.tsItemListaServico.Item2101;
                case "22.01":
                    return nfse_imperatriz.tsItemListaServico.Item2201;
                case "23.01":
                    return nfse_imperatriz.tsItemListaServico.Item2301;
                case "24.01":
                    return nfse_imperatriz.tsItemListaServico.Item2401;
                case "25.01":
                    return nfse_imperatriz.tsItemListaServico.Item2501;
                case "25.02":
                    return nfse_imperatriz.tsItemListaServico.Item2502;
                case "25.03":
                    return nfse_imperatriz.tsItemListaServico.Item2503;
                case "25.04":
                    return nfse_imperatriz.tsItemListaServico.Item2504;
                case "26.01":
                    return nfse_imperatriz.tsItemListaServico.Item2601;
                case "27.01":
                    return nfse_imperatriz.tsItemListaServico.Item2701;
                case "28.01":
                    return nfse_imperatriz.tsItemListaServico.Item2801;
                case "29.01":
                    return nfse_imperatriz.tsItemListaServico.Item2901;
                case "30.01":
                    return nfse_imperatriz.tsItemListaServico.Item3001;
                case "31.01":
                    return nfse_imperatriz.tsItemListaServico.Item3101;
                case "32.01":
                    return nfse_imperatriz.tsItemListaServico.Item3201;
                case "33.01":
                    return nfse_imperatriz.tsItemListaServico.Item3301;
                case "34.01":
                    return nfse_imperatriz.tsItemListaServico.Item3401;
                case "35.01":
                    return nfse_imperatriz.tsItemListaServico.Item3501;
                case "36.01":
                    return nfse_imperatriz.tsItemListaServico.Item3601;
                case "37.01":
                    return nfse_imperatriz.tsItemListaServico.Item3701;
                case "38.01":
                    return nfse_imperatriz.tsItemListaServico.Item3801;
                case "39.01":
                    return nfse_imperatriz.tsItemListaServico.Item3901;
                case "40.01":
                    return nfse_imperatriz.tsItemListaServico.Item4001;
                // Any unmatched code becomes Item0101. A typo in the source therefore does not
                // stop the send, but it changes the service item written in the RPS.
                default:
                    return nfse_imperatriz.tsItemListaServico.Item0101;
            }
        }

        /// <summary>
        /// Maps a two-letter state code in any case to tsUf; for example, "sp" returns SP. Any
        /// other text, "EX" included, falls through to DF, and null throws on ToUpper.
        /// </summary>
        public nfse_imperatriz.tsUf SelecionaUF(string estado)
        {
            // Each test upper-cases the input again, and the chain stops at the first match.
            if (estado.ToUpper().Equals("AC"))
                return nfse_imperatriz.tsUf.AC;
            else if (estado.ToUpper().Equals("AL"))
                return nfse_imperatriz.tsUf.AL;
            else if (estado.ToUpper().Equals("AM"))
                return nfse_imperatriz.tsUf.AM;
            else if (estado.ToUpper().Equals("AP"))
                return nfse_imperatriz.tsUf.AP;
            else if (estado.ToUpper().Equals("BA"))
                return nfse_imperatriz.tsUf.BA;
            else if (estado.ToUpper().Equals("CE"))
                return nfse_imperatriz.tsUf.CE;
            else if (estado.ToUpper().Equals("DF"))
                return nfse_imperatriz.tsUf.DF;
            else if (estado.ToUpper().Equals("ES"))
                return nfse_imperatriz.tsUf.ES;
            else if (estado.ToUpper().Equals("GO"))
                return nfse_imperatriz.tsUf.GO;
            else if (estado.ToUpper().Equals("MA"))
                return nfse_imperatriz.tsUf.MA;
            else if (estado.ToUpper().Equals("MG"))
                return nfse_imperatriz.tsUf.MG;
            else if (estado.ToUpper().Equals("MS"))
                return nfse_imperatriz.tsUf.MS;
            else if (estado.ToUpper().Equals("MT"))
                return nfse_imperatriz.tsUf.MT;
            else if (estado.ToUpper().Equals("PA"))
                return nfse_imperatriz.tsUf.PA;
            else if (estado.ToUpper().Equals("PB"))
                return nfse_imperatriz.tsUf.PB;
            else if (estado.ToUpper().Equals("PE"))
                return nfse_imperatriz.tsUf.PE;
            else if (estado.ToUpper().Equals("PI"))
                return nfse_imperatriz.tsUf.PI;
            else if (estado.ToUpper().Equals("PR"))
                return nfse_imperatriz.tsUf.PR;
            else if (estado.ToUpper().Equals("RJ"))
                return nfse_imperatriz.tsUf.RJ;
            else if (estado.ToUpper().Equals("RN"))
                return nfse_imperatriz.tsUf.RN;
            else if (estado.ToUpper().Equals("RO"))
                return nfse_imperatriz.tsUf.RO;
            else if (estado.ToUpper().Equals("RR"))
                return nfse_imperatriz.tsUf.RR;
            else if (estado.ToUpper().Equals("RS"))
                return nfse_imperatriz.tsUf.RS;
            else if (estado.ToUpper().Equals("SC"))
                return nfse_imperatriz.tsUf.SC;
            else if (estado.ToUpper().Equals("SE"))
                return nfse_imperatriz.tsUf.SE;
            else if (estado.ToUpper().Equals("SP"))
                return nfse_imperatriz.tsUf.SP;
            else if (estado.ToUpper().Equals("TO"))
                return nfse_imperatriz.tsUf.TO;
            else
                return nfse_imperatriz.tsUf.DF;

        }

        /// <summary>
        /// Rebuilds one CompNfse in the 2.00 note layout from a reply fragment. Every value comes
        /// from the first matching element in document order, which is why callers pass a single
        /// note's OuterXml when the reply holds several. Missing dates fall back to the current
        /// time. RPS status and incentive are fixed values. The result is assembled by string
        /// concatenation, so element order here is the order written.
        /// </summary>
        private string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument xmlRetornoPref = new XmlDocument();
            xmlRetornoPref.XmlResolver = null;
            xmlRetornoPref.LoadXml(respPrefeitura);
            // Numero matches every element with that local name, including the one inside
            // IdentificacaoRps, so only [0] is used and the note's own number must come first.
            XmlNodeList xmlNumNota = xmlRetornoPref.GetElementsByTagName("Numero", "*");
            XmlNodeList xmlIdentificadorRPS = xmlRetornoPref.GetElementsByTagName("IdentificacaoRps", "*");
            XmlNodeList xmlRetDeclaracaoPrestacao = xmlRetornoPref.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
            XmlNodeList xmlOptSimplesNacional = xmlRetornoPref.GetElementsByTagName("OptanteSimplesNacional", "*");
            XmlNodeList xmlNfseSubstituida = xmlRetornoPref.GetElementsByTagName("NfseSubstituida", "*");

            // The RPS number, series and type are read by position as the first three children of
            // the first IdentificacaoRps. Without one, all three are empty and get defaults below.
            // LoadXml drops indentation whitespace, so the positions count elements.
            string numeroRPS = (xmlIdentificadorRPS != null && xmlIdentificadorRPS.Count > 0) ? xmlIdentificadorRPS[0].ChildNodes[0].InnerText : "";
            string SerieRPS = (xmlIdentificadorRPS != null && xmlIdentificadorRPS.Count > 0) ? xmlIdentificadorRPS[0].ChildNodes[1].InnerText : "";
            string TipoRPS = (xmlIdentificadorRPS != null && xmlIdentificadorRPS.Count > 0) ? xmlIdentificadorRPS[0].ChildNodes[2].InnerText : "";

            // xmlNumNota[0] is null when the reply has no Numero, and InnerText then throws to the
            // caller, which answers with its catch message.
            string numNota = VerificaNumeroNfseParam(cnpj, xmlNumNota[0].InnerText);

            // A type of "0" is written as "1"; an empty type also becomes "1" further down.
            if (TipoRPS.Equals("0"))
                TipoRPS = "1";

            // Fixed incentive value written into every rebuilt note, whatever the reply says.
            string incentivoFiscal = "2";

            XmlNodeList xmlDataEmissao = xmlRetornoPref.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList xmlCompetencia = xmlRetornoPref.GetElementsByTagName("Competencia", "*");
            XmlNodeList xmlCodigoVerificacao = xmlRetornoPref.GetElementsByTagName("CodigoVerificacao", "*");



            // All three dates default to the current time, so a missing DataEmissao, declaration
            // or Competencia yields the current time instead of failing.
            DateTime dataEmissaoNota = DateTime.Now;
            DateTime dataEmissaoRPS = dataEmissaoNota;
            DateTime dataCompetencia = dataEmissaoNota;

            if (xmlDataEmissao != null && xmlDataEmissao.Count > 0)
            {
                // Convert.ToDateTime parses with the current culture and throws FormatException
                // for text it cannot read; ISO date-time text with a T separator is accepted.
                dataEmissaoNota = Convert.ToDateTime(xmlDataEmissao[0].InnerText);
            }

            if (xmlRetDeclaracaoPrestacao != null && xmlRetDeclaracaoPrestacao.Count > 0)
            {
                // The RPS issue date is the second child of Rps, the first child of
                // InfDeclaracaoPrestacaoServico, so that position must hold a date.
                dataEmissaoRPS = Convert.ToDateTime(xmlRetDeclaracaoPrestacao[0].ChildNodes[0].ChildNodes[1].InnerText);
            }

            if (xmlCompetencia != null && xmlCompetencia.Count > 0)
            {
                dataCompetencia = Convert.ToDateTime(xmlCompetencia[0].InnerText);
            }

            string strCompNota;
            

            // CodigoVerificacao is required: without one, [0] is null and InnerText throws. Dates
            // use the custom format yyyy-MM-ddTHH:mm:ss, in which the T is copied literally and HH
            // gives 24-hour time, so 2:07:09 PM appears as T14:07:09.
            strCompNota = "<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" + numNota + "</Numero>" +
                  "<CodigoVerificacao>" + xmlCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                  "<DataEmissao>" + dataEmissaoNota.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T") + "</DataEmissao>";

            // NfseSubstituida is optional, and its number goes through the same per-CNPJ
            // shortening as the note number.
            if (xmlNfseSubstituida != null && xmlNfseSubstituida.Count > 0)
            {
                string strCompNfseSubs = VerificaNumeroNfseParam(cnpj, xmlNfseSubstituida[0].InnerText);
                strCompNota = strCompNota + "<NfseSubstituida>" + strCompNfseSubs + "</NfseSubstituida>";
            }
            // A blank RPS number or series becomes "0" and a blank type becomes "1". Status is
            // written as 1 in every case, and the RPS date is the one read from the declaration.
            strCompNota = strCompNota +
                  "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + (numeroRPS.Trim() != null && numeroRPS.Trim() != "" ? numeroRPS : "0") + "</Numero>" +
                  "<Serie>" + (SerieRPS.Trim() != null && SerieRPS.Trim() != "" ? SerieRPS : "0") + "</Serie>" +
                  "<Tipo>" + (TipoRPS.Trim() != null && TipoRPS.Trim() != "" ? TipoRPS : "1") + "</Tipo></IdentificacaoRps>" +
                  "<DataEmissao>" + dataEmissaoRPS.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T") + "</DataEmissao><Status>1</Status></Rps>" +
                  "<Competencia>" + dataCompetencia.ToString("yyyy-MM-ddTHH:mm:ss").Replace(" ", "T") + "</Competencia>";
            
            // OptanteSimplesNacional is copied only when the reply has it. IncentivoFiscal is
            // written each time with the fixed value set above.
            if (xmlOptSimplesNacional != null && xmlOptSimplesNacional.Count > 0)
                strCompNota = strCompNota + "<OptanteSimplesNacional>" + xmlOptSimplesNacional[0].InnerText + "</OptanteSimplesNacional>";

            strCompNota = strCompNota + "<IncentivoFiscal>" + incentivoFiscal + "</IncentivoFiscal>";

            strCompNota = strCompNota +
                  "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

            return strCompNota;
        }

        /// <summary>
        /// Chooses between the city's full note number and the shortened number from
        /// retornaNumeroNfse, reading integrador_nfse.xml on every call.
        /// </summary>
        public static string VerificaNumeroNfseParam(string psCnpj, string psNumeroNfse){
            //Caso o CNPJ retorne do arquivo integrador_nfse.xml <numeroNotaPrefeitura> como SIM deveŕa passar a nota completa senão passara somente o número da nota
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
        /// Turns a note number into plain digits without leading zeros. A trimmed length above 11
        /// drops the first four characters first: "123400000057" (12 characters) gives "00000057"
        /// and then "57". Shorter text is parsed whole, so "00042" gives "42". Text that
        /// Int64.Parse rejects, such as "12A", is returned unchanged from the catch, as is null,
        /// whose Trim throws.
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse){
        	try{
                if (numeroNfse.Trim().Length > 11)
                {
                    numeroNfse = Int64.Parse(numeroNfse.Substring(4)).ToString();
                }
                else
                {
                    if (numeroNfse != null && numeroNfse != "")
                    {
                        numeroNfse = Int64.Parse(numeroNfse).ToString();
                    }
                }
		    	return numeroNfse;
		    }catch{
		    	return numeroNfse;
		    }
        }

        /// <summary>
        /// Reads integrador_nfse.xml from the process's current directory on every call. Returns
        /// true only when the company entry whose first child equals the CNPJ has
        /// numeroNotaPrefeitura set to exactly "s". The comparison is case-sensitive, so "S" or
        /// "sim" gives false, as does a CNPJ with no entry. A missing file makes Load throw to the
        /// caller.
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            XmlDocument _doc = new XmlDocument();

            _doc.Load("integrador_nfse.xml");

            // The root is taken as the second top-level node. That holds when the file starts with
            // an XML declaration followed directly by the root element; a comment between them
            // would be taken as the root instead.
            XmlNode raiz = _doc.FirstChild.NextSibling;

            string param = "";
            // Each child of the root is one company, identified by its first child's text.
            foreach (XmlNode empresa in raiz)
            {
                XmlNode campo = empresa.FirstChild;

                // For a matching company, every following sibling is scanned, so if
                // numeroNotaPrefeitura appears twice the last value wins. A second entry for the
                // same CNPJ is also scanned and can overwrite the first.
                if (campo.InnerText.Equals(cnpj))
                    while (campo != null)
                    {
                        if (campo.LocalName.Equals("numeroNotaPrefeitura"))
                            param = campo.InnerText;
                        campo = campo.NextSibling;
                    }
            }

            return (param.Equals("s"));
        }

        /// <summary>
        /// Rebuilds a reply's messages as MensagemRetorno elements. Resultado elements are used
        /// when any exist, otherwise MensagemRetorno. In each, the first three children are read by
        /// position as code, message and correction. A missing correction gets a standard
        /// instruction, a missing message repeats the correction, and a reply with no entries
        /// yields a single code 99 message.
        /// </summary>
        private string montaMensagemRetorno(string resposta, string cnpj)
        {
            XmlDocument xmlResp = new XmlDocument();
            xmlResp.XmlResolver = null;
            // Loading throws for empty or malformed text; every caller in this class runs this
            // method inside its try.
            xmlResp.LoadXml(resposta);

            XmlNodeList xmlMensagens = xmlResp.GetElementsByTagName("Resultado", "*");
            if (xmlMensagens == null || xmlMensagens.Count == 0)
                xmlMensagens = xmlResp.GetElementsByTagName("MensagemRetorno", "*");

            string respPref = "";
            string myCodigo, myDescricao, myCorrecao;

            foreach (XmlNode xm in xmlMensagens)
            {
                // Children that do not exist come back null from Item and are read as empty
                // strings, so a node holding only a code still produces a full entry.
                myCodigo = xm.ChildNodes.Item(0) != null ? xm.ChildNodes.Item(0).InnerText : "";
                myDescricao = xm.ChildNodes.Item(1) != null ? xm.ChildNodes.Item(1).InnerText : "";
                myCorrecao = xm.ChildNodes.Item(2) != null ? xm.ChildNodes.Item(2).InnerText : "";

                // Example: code E10 with an empty message and correction gets the standard
                // instruction as Correcao and, through the next step, the same text as Mensagem.
                if (myCorrecao.Equals(""))
                    myCorrecao = "Verificar mensagem de erro e realizar a correção";

                if (myDescricao.Equals(""))
                    myDescricao = myCorrecao;

                if (!myCodigo.Equals("L158") && !myCodigo.Equals("E179"))
                {
                    respPref = respPref +
                        "<MensagemRetorno><Codigo>" + myCodigo +
                        "</Codigo><Mensagem>" + myDescricao +
                        "</Mensagem><Correcao>" + myCorrecao +
                        "</Correcao></MensagemRetorno>";
                }
                else
                {
                    respPref = respPref +
                        "<MensagemRetorno><Codigo>" + myCodigo +
                        "</Codigo><Mensagem>" + myDescricao +
                        "</Mensagem><Correcao>" + myCorrecao +
                        "</Correcao></MensagemRetorno>";
                }
            }

            // When nothing is found, one code 99 message is produced, so callers have at least one
            // MensagemRetorno to wrap.
            if (respPref.Equals(""))
            {
                respPref = "<MensagemRetorno><Codigo>99</Codigo>" +
                    "<Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem>" +
                    "<Correcao>" +
                    "Realize nova consulta!" +
                    "</Correcao>" +
                    "</MensagemRetorno>";
            }

            return respPref;
            
        }

        /// <summary>
        /// Builds the cancellation confirmation from the request, not from the city's reply.
        /// Number, CpfCnpj, municipal registration and municipality come from envio;
        /// CodigoCancelamento is written as 2, and DataHora is the local time of the call.
        /// </summary>
        private string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            // The number goes through VerificaNumeroNfseParam, which shortens it unless the CNPJ
            // keeps the city's full number.
            string numeroNota = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string strCpf = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // The timestamp uses the machine's local clock with no offset, and the T in the format
            // is copied literally.
            string strDataAtual = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            // The note's own CpfCnpj selects the numbering setting, so the confirmed number
            // follows the same per-company rule MontaCompNfse applies to that company's notes.
            string numNota = VerificaNumeroNfseParam(strCpf, numeroNota);


            string respPref;
            respPref = "<RetCancelamento><NfseCancelamento versao=\"2.01\">" +
                   "<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + numNota + "</Numero>" +
                   "<CpfCnpj><Cnpj>" +
                   strCpf +
                   "</Cnpj></CpfCnpj>" +
                   "<InscricaoMunicipal>" +
                   envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
                   "</InscricaoMunicipal><CodigoMunicipio>" +
                   envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() +
                   "</CodigoMunicipio>" +
                   "</IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" +
                   strDataAtual +
                   "</DataHora>" +
                   "</Confirmacao></NfseCancelamento>" +
                   "</RetCancelamento>";

            return respPref;
        }
    }
}
