// Stand-in for the city of Imperatriz's NFS-e web service (ABRASF 2.04 over SOAP), which these
// machines cannot reach: a console program that listens on 127.0.0.1 at the port given and does
// the service's work in memory while it runs. Usage: mono prefeitura.exe <port>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace prefeitura
{
    public class Prefeitura
    {
        public const string CAMINHO = "/nfseserv/webservice/servicos";
        private const string NS = "http://www.abrasf.org.br/nfse.xsd";

        private class Nfse
        {
            public string Numero, CodigoVerificacao, DataEmissao, Prestador, NumeroLote, Protocolo, Rps;
            public XmlElement Declaracao;
            public bool Cancelada;
        }

        private readonly List<Nfse> notas = new List<Nfse>();
        private readonly HttpListener ouvinte = new HttpListener();
        private int protocolos, sequencia;

        public static void Main(string[] args)
        {
            Prefeitura prefeitura = new Prefeitura(int.Parse(args[0]));
            Console.WriteLine("City web service stand-in at http://127.0.0.1:" + args[0] + CAMINHO);
            prefeitura.Atende();
        }

        public Prefeitura(int porta)
        {
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            ouvinte.Start();
        }

        // Answers one request at a time until the process ends.
        public void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                int status = 200;
                string resposta;
                try
                {
                    if (contexto.Request.Url.AbsolutePath != CAMINHO)
                    {
                        status = 404;
                        resposta = "Not found: " + contexto.Request.Url.AbsolutePath;
                    }
                    else
                    {
                        XmlDocument soap = new XmlDocument();
                        soap.Load(contexto.Request.InputStream);
                        // The operation is the body's ...Request element, whatever its prefix's namespace.
                        string operacao = soap.GetElementsByTagName("*").Cast<XmlNode>().First(e => e.LocalName.EndsWith("Request")).LocalName.Replace("Request", "");
                        XmlDocument dados = new XmlDocument();
                        dados.LoadXml(soap.GetElementsByTagName("nfseDadosMsg")[0].InnerText);
                        string abrasf = Executa(operacao, dados).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                        resposta = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + operacao + "Response><outputXML>" +
                            abrasf + "</outputXML></" + operacao + "Response></soap:Body></soap:Envelope>";
                    }
                }
                catch (Exception ex)
                {
                    status = 500;
                    resposta = ex.Message;
                }
                byte[] corpo = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.StatusCode = status;
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        private string Executa(string operacao, XmlDocument dados)
        {
            // The provider is the first CpfCnpj of every request.
            string prestador = Texto(dados.DocumentElement, "CpfCnpj");
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    return RecebeLote(dados, prestador, "EnviarLoteRpsResposta");
                case "RecepcionarLoteRpsSincrono":
                    return RecebeLote(dados, prestador, "EnviarLoteRpsSincronoResposta");
                case "ConsultarLoteRps":
                    string protocolo = Texto(dados.DocumentElement, "Protocolo");
                    List<Nfse> doLote = notas.Where(n => n.Prestador == prestador && n.Protocolo == protocolo).ToList();
                    if (doLote.Count == 0)
                        return Mensagem("ConsultarLoteRpsResposta", "E86", "Protocolo " + protocolo + " não encontrado para o prestador.", "Confira o número do protocolo.");
                    return "<ConsultarLoteRpsResposta xmlns=\"" + NS + "\"><Situacao>4</Situacao><ListaNfse>" +
                        string.Concat(doLote.Select(CompNfse)) + "</ListaNfse></ConsultarLoteRpsResposta>";
                case "ConsultarNfsePorRps":
                    string rps = ChaveRps(dados.DocumentElement);
                    Nfse daRps = notas.FirstOrDefault(n => n.Prestador == prestador && n.Rps == rps);
                    if (daRps == null)
                        return Mensagem("ConsultarNfseRpsResposta", "E92", "RPS não encontrado na base de dados da prefeitura.", "Confira o número, a série e o tipo do RPS.");
                    return "<ConsultarNfseRpsResposta xmlns=\"" + NS + "\">" + CompNfse(daRps) + "</ConsultarNfseRpsResposta>";
                case "ConsultarNfsePorFaixa":
                    long inicial = long.Parse(Texto(dados.DocumentElement, "NumeroNfseInicial"));
                    long final = long.Parse(Texto(dados.DocumentElement, "NumeroNfseFinal") ?? inicial.ToString());
                    List<Nfse> daFaixa = notas.Where(n => n.Prestador == prestador && long.Parse(n.Numero) >= inicial && long.Parse(n.Numero) <= final).ToList();
                    if (daFaixa.Count == 0)
                        return Mensagem("ConsultarNfseFaixaResposta", "E78", "Nenhuma NFS-e na faixa informada.", "Confira os números inicial e final da faixa.");
                    return "<ConsultarNfseFaixaResposta xmlns=\"" + NS + "\"><ListaNfse>" +
                        string.Concat(daFaixa.Select(CompNfse)) + "</ListaNfse></ConsultarNfseFaixaResposta>";
                case "CancelarNfse":
                    string numero = Texto(dados.DocumentElement, "Numero");
                    Nfse cancelada = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero == numero);
                    if (cancelada == null)
                        return Mensagem("CancelarNfseResposta", "E78", "NFS-e " + numero + " não encontrada para o prestador.", "Confira o número da NFS-e.");
                    if (cancelada.Cancelada)
                        return Mensagem("CancelarNfseResposta", "E79", "NFS-e " + numero + " já está cancelada.", "Nenhuma ação é necessária.");
                    cancelada.Cancelada = true;
                    return "<CancelarNfseResposta xmlns=\"" + NS + "\"><RetCancelamento><NfseCancelamento versao=\"2.04\"><Confirmacao>" +
                        dados.GetElementsByTagName("Pedido", NS)[0].OuterXml + "<DataHora>" + Agora() + "</DataHora>" +
                        "</Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
                default:
                    return Mensagem(operacao + "Resposta", "E01", "Operação " + operacao + " desconhecida.", "Use uma operação do serviço.");
            }
        }

        // Keeps the lot under a new protocol and issues one NFS-e per Rps; a lot number that the
        // provider already sent, or an Rps already issued, is refused whole.
        private string RecebeLote(XmlDocument dados, string prestador, string raiz)
        {
            string numeroLote = Texto(dados.DocumentElement, "NumeroLote");
            List<XmlElement> declaracoes = dados.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NS).Cast<XmlElement>().ToList();
            if (notas.Any(n => n.Prestador == prestador && n.NumeroLote == numeroLote))
                return Mensagem(raiz, "E88", "Lote " + numeroLote + " já enviado pelo prestador.", "Envie o lote com um número novo.");
            foreach (XmlElement declaracao in declaracoes)
                if (notas.Any(n => n.Prestador == prestador && n.Rps == ChaveRps(declaracao)))
                    return Mensagem(raiz, "E10", "RPS " + ChaveRps(declaracao) + " já informado.", "Envie somente RPS ainda não convertidos em NFS-e.");

            string protocolo = (++protocolos).ToString();
            foreach (XmlElement declaracao in declaracoes)
            {
                // Numbered by the year of the RPS, so a lot always gets the same numbers.
                notas.Add(new Nfse
                {
                    Numero = Texto(declaracao, "DataEmissao").Substring(0, 4) + (++sequencia).ToString("D11"),
                    CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper(),
                    DataEmissao = Agora(),
                    Prestador = prestador,
                    NumeroLote = numeroLote,
                    Protocolo = protocolo,
                    Rps = ChaveRps(declaracao),
                    Declaracao = declaracao,
                });
            }
            return "<" + raiz + " xmlns=\"" + NS + "\"><NumeroLote>" + numeroLote + "</NumeroLote><DataRecebimento>" + Agora() +
                "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo></" + raiz + ">";
        }

        // InfNfse/Numero comes first and the declaration keeps the order it was sent in.
        private static string CompNfse(Nfse nota)
        {
            return "<CompNfse><Nfse versao=\"2.04\"><InfNfse Id=\"nfse" + nota.Numero + "\"><Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" +
                nota.CodigoVerificacao + "</CodigoVerificacao><DataEmissao>" + nota.DataEmissao + "</DataEmissao><DeclaracaoPrestacaoServico>" +
                nota.Declaracao.OuterXml + "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
        }

        private static string Mensagem(string raiz, string codigo, string mensagem, string correcao)
        {
            return "<" + raiz + " xmlns=\"" + NS + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" +
                mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }

        // Numero, Serie and Tipo of the first IdentificacaoRps under the element.
        private static string ChaveRps(XmlElement elemento)
        {
            XmlNode identificacao = elemento.GetElementsByTagName("IdentificacaoRps", NS)[0];
            return string.Join("/", identificacao.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText));
        }

        private static string Texto(XmlElement elemento, string nome)
        {
            XmlNodeList nos = elemento.GetElementsByTagName(nome, NS);
            return nos.Count > 0 ? nos[0].InnerText : null;
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }
}
