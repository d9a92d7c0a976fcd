// Stand-in for the integrator's nfsecomum library (the host's common code, which cannot be had):
// the plug-in interface, the log, the XML signer and the schema validator, with only the members
// that plugin_imperatriz calls.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        private static readonly object trava = new object();

        // Appends the line, with its time, to the integrator's log in the working folder.
        public static void WriteLine(string linha)
        {
            lock (trava)
                File.AppendAllText("integrador_nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + linha + Environment.NewLine);
        }
    }

    public static class AssinadorXml
    {
        // With tagReferencia, each tag element whose child tagReferencia carries atributoId gets a
        // signature of that child appended inside it; without it, the tag element itself is signed
        // and the signature is appended to its parent.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagReferencia, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList())
            {
                XmlElement assinado = tagReferencia == null ? elemento : null;
                foreach (XmlNode filho in elemento.ChildNodes)
                    if (tagReferencia != null && filho.LocalName == tagReferencia && ((XmlElement)filho).HasAttribute(atributoId))
                        assinado = (XmlElement)filho;
                if (assinado == null)
                    continue;

                SignedXml assinatura = new AssinaturaXml(doc, assinado, atributoId);
                assinatura.SigningKey = certificado.GetRSAPrivateKey();
                Reference referencia = new Reference("#" + assinado.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                (tagReferencia == null ? elemento.ParentNode : elemento).AppendChild(doc.ImportNode(assinatura.GetXml(), true));
            }
        }

        // An Id may stand on more than one element (InfDeclaracaoPrestacaoServico and its Rps), so
        // the reference resolves to the element being signed.
        private class AssinaturaXml : SignedXml
        {
            private readonly XmlElement alvo;
            private readonly string atributoId;

            public AssinaturaXml(XmlDocument doc, XmlElement alvo, string atributoId) : base(doc)
            {
                this.alvo = alvo;
                this.atributoId = atributoId;
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return alvo.GetAttribute(atributoId) == idValue ? alvo : base.GetIdElement(document, idValue);
            }
        }
    }

    public static class ValidadorXml
    {
        // Validates doc against the schema file arquivoXsd, found in the folder of the running
        // program; an invalid document throws with the schema's errors.
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            doc.Schemas = new XmlSchemaSet();
            doc.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            StringBuilder erros = new StringBuilder();
            doc.Validate((origem, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML inválido (" + arquivoXsd + "):" + Environment.NewLine + erros);
        }
    }
}
