using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Schema;
using Xunit;

// Each test runs the operations as the example host joins them, against a fresh city stand-in
// on a free loopback port, with the example's request files.
public class OperacoesTests
{
    /// <summary>
    /// Loaded once for the whole class and shared by every test that sends or cancels.
    /// </summary>
    private static readonly X509Certificate2 certificado = new X509Certificate2("certificado_teste.pfx", "1234");
    private readonly string url;

    public OperacoesTests()
    {
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        new Thread(new prefeitura.Prefeitura(porta).Atende) { IsBackground = true }.Start();
        url = "http://127.0.0.1:" + porta + prefeitura.Prefeitura.CAMINHO;
    }

    private string Executa(string operacao, X509Certificate2 comCertificado = null)
    {
        // The request file is named after the operation, so each operation always sends the same
        // example request.
        return exemplo.Program.Executa(operacao, "requisicoes/" + operacao + ".xml", url, comCertificado);
    }

    [Fact]
    public void Lote_assinado_enviado_e_consultado()
    {
        string envio = Executa("EnviarLoteRps", certificado);
        Assert.Contains("<NumeroLote>1</NumeroLote><DataRecebimento>", envio);
        Assert.Contains("<Protocolo>1</Protocolo>", envio);
        string lote = Executa("ConsultarLoteRps");
        Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>202600000000001</Numero><CodigoVerificacao>", lote);
        Assert.Contains("<IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2026-12-10T00:00:00</DataEmissao>", lote);
        Assert.Contains("</CompNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>202600000000002</Numero>", lote);
    }

    [Fact]
    public void Lote_sincrono_enviado()
    {
        string lote = Executa("EnviarLoteRpsSincrono", certificado);
        Assert.Contains("<NumeroLote>2</NumeroLote><DataRecebimento>", lote);
        // This file's lot number is 2, yet its protocol is still 1, since it is the first lot of
        // this test.
        Assert.Contains("<Protocolo>1</Protocolo>", lote);
    }

    [Fact]
    public void Nfse_consultada_por_rps()
    {
        Executa("EnviarLoteRps", certificado);
        string nota = Executa("ConsultarNfseRps");
        Assert.Contains("<ConsultarNfseRpsResposta ", nota);
        // The RPS asked for became the lot's second note, sequence 2, so its number is
        // 202600000000002.
        Assert.Contains("<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>202600000000002</Numero>", nota);
    }

    [Fact]
    public void Nfse_consultadas_por_faixa()
    {
        Executa("EnviarLoteRps", certificado);
        Executa("EnviarLoteRpsSincrono", certificado);
        string faixa = Executa("ConsultarNfse");
        // The first lot issued 001 and 002, and the synchronous lot continues the sequence at 003.
        // The range reply is expected to start at 002 and to go on to 003.
        Assert.Contains("<ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>202600000000002</Numero>", faixa);
        Assert.Contains("<IdentificacaoRps><Numero>2</Numero>", faixa);
        Assert.Contains("</CompNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>202600000000003</Numero>", faixa);
    }

    [Fact]
    public void Nfse_cancelada_uma_vez_so()
    {
        Executa("EnviarLoteRps", certificado);
        // Cancelling 202600000000001 echoes the signed Pedido back inside the confirmation.
        Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>202600000000001</Numero>", Executa("CancelarNfse", certificado));
        string denovo = Executa("CancelarNfse", certificado);
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E79</Codigo>", denovo);
        // The second cancellation gets E79 and no confirmation, so a note is only cancelled once.
        Assert.DoesNotContain("RetCancelamento", denovo);
    }

    [Fact]
    public void Mensagens_da_prefeitura()
    {
        Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E86</Codigo>", Executa("ConsultarLoteRps"));
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E92</Codigo>", Executa("ConsultarNfseRps"));
        // With no lot sent yet, each query gets its own not-found code: E86 for the protocol, E92
        // for the RPS and E78 for the range.
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E78</Codigo>", Executa("ConsultarNfse"));
        Executa("EnviarLoteRps", certificado);
        string denovo = Executa("EnviarLoteRps", certificado);
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E88</Codigo><Mensagem>Lote 1 já enviado pelo prestador.</Mensagem>", denovo);
        // The repeated lot number is refused before anything is stored, so no protocol is handed
        // out.
        Assert.DoesNotContain("Protocolo", denovo);
    }

    [Fact]
    public void Caminho_nao_servido_responde_E99()
    {
        string resposta = exemplo.Program.Executa("EnviarLoteRps", "requisicoes/EnviarLoteRps.xml", url + "/outro", certificado);
        Assert.Contains("<Codigo>E99</Codigo>", resposta);
    }

    [Fact]
    public void Lote_recusado_pelo_schema_nao_e_enviado()
    {
        nfsetipos.BeltaroEnviarLoteRpsEnvio envio = exemplo.Program.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("requisicoes/EnviarLoteRps.xml");
        // Removing the second RPS's Discriminacao should make schema validation fail before
        // anything is sent.
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
        string resposta = "";
        XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() => new plugins.plugin_imperatriz().BeltaroEnviarLoteRps(envio, url, certificado, ref resposta));
        Assert.Contains("Discriminacao", erro.Message);
        Assert.Contains("<Codigo>E92</Codigo>", Executa("ConsultarNfseRps"));
    }
}
