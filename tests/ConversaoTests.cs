/*
 * Checks the Imperatriz plugin's conversions without any network. The lot request is read from an
 * example file, converted and serialized. City replies are built from literal XML by Le, which
 * wraps a fragment in a root element of the ABRASF namespace and deserializes it into the plugin's
 * own response type. Each reply test feeds one converter two or more fragments and asserts which
 * concrete type lands in the generic result's Item, so the message branch and the note-list branch
 * are both reached. The remaining tests call the plugin's version, URL and lookup helpers directly
 * with known and unknown values.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

public class ConversaoTests
{
    private const string NS = "http://www.abrasf.org.br/nfse.xsd";
    /// <summary>
    /// A one-message ListaMensagemRetorno with code E86, appended unchanged into replies of three
    /// different types so that each converter's message branch gets the same input.
    /// </summary>
    private const string MENSAGENS = "<ListaMensagemRetorno><MensagemRetorno><Codigo>E86</Codigo><Mensagem>Protocolo não encontrado</Mensagem><Correcao>Confira</Correcao></MensagemRetorno></ListaMensagemRetorno>";
    /// <summary>
    /// Two CompNfse entries: the first carries versao 2.04 and a number, and the second has
    /// neither. The tests below still expect exactly one converted CompNfse, with versao 2.00.
    /// </summary>
    private const string NOTAS = "<ListaNfse><CompNfse><Nfse versao=\"2.04\"><InfNfse><Numero>202600000000001</Numero></InfNfse></Nfse></CompNfse><CompNfse><Nfse><InfNfse /></Nfse></CompNfse></ListaNfse>";
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own plugin
    /// object.
    /// </summary>
    private readonly plugins.plugin_imperatriz plugin = new plugins.plugin_imperatriz();

    /// <summary>
    /// raiz must be the element name that T is serialized under, because XmlSerializer throws when
    /// the document's root does not match. The namespace is added here, so callers pass bare
    /// element names.
    /// </summary>
    private static T Le<T>(string raiz, string conteudo)
    {
        string xml = "<" + raiz + " xmlns=\"" + NS + "\">" + conteudo + "</" + raiz + ">";
        return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
    }

    [Fact]
    public void Versao_e_URLs()
    {
        nfsecomum.IPluginSolucao solucao = plugin;
        // The ref parameters need assigned variables before the calls. The empty strings only show
        // that the calls overwrite them.
        string versao = "", producao = "", homologacao = "";
        solucao.Versao(ref versao);
        solucao.RetornaURLs(ref producao, ref homologacao);
        Assert.Equal("5", versao);
        Assert.Equal("https://nfse-ma-imperatriz.portalfacil.com.br/nfseserv/webservice/servicos", producao);
        // Homologation is expected at the same address as production.
        Assert.Equal(producao, homologacao);
    }

    [Fact]
    public void ConverteEnviarLoteRpsEnvio_escreve_o_lote_do_schema()
    {
        // The example host's reader turns the request file into the generic Beltaro type, which
        // the plugin converts into the city's EnviarLoteRpsEnvio.
        nfse_imperatriz.EnviarLoteRpsEnvio lote = plugin.ConverteEnviarLoteRpsEnvio(exemplo.Program.Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("requisicoes/EnviarLoteRps.xml"));
        StringWriter escrita = new StringWriter();
        // Serializing and parsing again lets the assertions look at the XML as it would be sent,
        // with every element in the ABRASF namespace.
        new XmlSerializer(typeof(nfse_imperatriz.EnviarLoteRpsEnvio)).Serialize(escrita, lote);
        XNamespace ns = NS;
        XElement loteRps = XDocument.Parse(escrita.ToString()).Root.Element(ns + "LoteRps");
        Assert.Equal("2.04", (string)loteRps.Attribute("versao"));
        Assert.Equal("11222333000181", (string)loteRps.Element(ns + "Prestador").Element(ns + "CpfCnpj").Element(ns + "Cnpj"));
        XElement[] rps = loteRps.Element(ns + "ListaRps").Elements(ns + "Rps").Select(r => r.Element(ns + "InfDeclaracaoPrestacaoServico")).ToArray();
        Assert.Equal(2, rps.Length);
        Assert.Equal("rps1", (string)rps[0].Attribute("Id"));
        // The same Id, rps1, is expected both on InfDeclaracaoPrestacaoServico and on the Rps
        // element inside it.
        Assert.Equal("rps1", (string)rps[0].Element(ns + "Rps").Attribute("Id"));

        // The foreign tomador gets EnderecoExterior with the service's country, and no Endereco.
        XElement exterior = rps[0].Element(ns + "TomadorServico");
        Assert.Equal("2496", (string)exterior.Element(ns + "EnderecoExterior").Element(ns + "CodigoPais"));
        Assert.Null(exterior.Element(ns + "Endereco"));
        Assert.Null(exterior.Element(ns + "Contato"));
        Assert.Equal("01.07", (string)rps[0].Descendants(ns + "ItemListaServico").Single());
        // The first RPS carries no MunicipioIncidencia at all, while the second one, below,
        // carries 2105302.
        Assert.Empty(rps[0].Descendants(ns + "MunicipioIncidencia"));

        XElement tomador = rps[1].Element(ns + "TomadorServico");
        Assert.Equal("12345678909", (string)tomador.Element(ns + "IdentificacaoTomador").Element(ns + "CpfCnpj").Element(ns + "Cpf"));
        // Contact children must come in this order, Telefone then Email, because sequence equality
        // compares position by position.
        Assert.Equal(new[] { "Telefone", "Email" }, tomador.Element(ns + "Contato").Elements().Select(e => e.Name.LocalName));
        Assert.Equal("MA", (string)tomador.Element(ns + "Endereco").Element(ns + "Uf"));
        Assert.Equal("01.05", (string)rps[1].Descendants(ns + "ItemListaServico").Single());
        Assert.Equal("2105302", (string)rps[1].Descendants(ns + "MunicipioIncidencia").Single());
        // Valores must hold exactly these three children in this order, so any other value written
        // by the conversion fails the test.
        Assert.Equal(new[] { "ValorServicos", "ValorIss", "Aliquota" }, rps[1].Descendants(ns + "Valores").Single().Elements().Select(e => e.Name.LocalName));
    }

    [Fact]
    public void ConverteConsultarLoteRpsResposta_mensagens_mensagens_do_lote_e_notas()
    {
        // A reply with Situacao 3 and a plain message list must convert to a ListaMensagemRetorno
        // Item, with Situacao carried over as the number 3.
        nfsetipos.ConsultarLoteRpsResposta mensagens = plugin.ConverteConsultarLoteRpsResposta(Le<nfse_imperatriz.ConsultarLoteRpsResposta>("ConsultarLoteRpsResposta", "<Situacao>3</Situacao>" + MENSAGENS));
        Assert.Equal(3, mensagens.Situacao);
        nfsetipos.tcMensagemRetorno mensagem = Assert.IsType<nfsetipos.ListaMensagemRetorno>(mensagens.Item).MensagemRetorno.Single();
        Assert.Equal(new[] { "E86", "Protocolo não encontrado", "Confira" }, new[] { mensagem.Codigo, mensagem.Mensagem, mensagem.Correcao });

        // Lot messages carry the IdentificacaoRps of the refused RPS. The plugin's Tipo is not a
        // string, so it is compared through ToString as "1".
        nfsetipos.ConsultarLoteRpsResposta doLote = plugin.ConverteConsultarLoteRpsResposta(Le<nfse_imperatriz.ConsultarLoteRpsResposta>("ConsultarLoteRpsResposta",
            "<Situacao>3</Situacao><ListaMensagemRetornoLote><MensagemRetorno><IdentificacaoRps><Numero>7</Numero><Serie>B</Serie><Tipo>1</Tipo></IdentificacaoRps><Codigo>E10</Codigo><Mensagem>RPS já informado</Mensagem></MensagemRetorno></ListaMensagemRetornoLote>"));
        nfsetipos.tcMensagemRetornoLote mensagemLote = Assert.IsType<nfsetipos.ListaMensagemRetornoLote>(doLote.Item).MensagemRetorno.Single();
        Assert.Equal(new[] { "7", "B", "1", "E10", "RPS já informado" }, new[] { mensagemLote.IdentificacaoRps.Numero, mensagemLote.IdentificacaoRps.Serie, mensagemLote.IdentificacaoRps.Tipo.ToString(), mensagemLote.Codigo, mensagemLote.Mensagem });

        nfsetipos.ConsultarLoteRpsResposta notas = plugin.ConverteConsultarLoteRpsResposta(Le<nfse_imperatriz.ConsultarLoteRpsResposta>("ConsultarLoteRpsResposta", "<Situacao>4</Situacao>" + NOTAS));
        Assert.Equal(4, notas.Situacao);
        nfsetipos.tcCompNfse nota = Assert.IsType<nfsetipos.ConsultarLoteRpsRespostaListaNfse>(notas.Item).CompNfse.Single();
        // The converted note must report version 2.00, whatever the city reply says.
        Assert.Equal("2.00", nota.Nfse.versao);
        Assert.NotNull(nota.Nfse.InfNfse);
    }

    [Fact]
    public void ConverteConsultarNfseRpsResposta_mensagens_e_nota()
    {
        nfsetipos.ConsultarNfseRpsResposta mensagens = plugin.ConverteConsultarNfseRpsResposta(Le<nfse_imperatriz.ConsultarNfseRpsResposta>("ConsultarNfseRpsResposta", MENSAGENS));
        Assert.Equal("E86", Assert.IsType<nfsetipos.ListaMensagemRetorno>(mensagens.Item).MensagemRetorno.Single().Codigo);

        nfsetipos.ConsultarNfseRpsResposta nota = plugin.ConverteConsultarNfseRpsResposta(Le<nfse_imperatriz.ConsultarNfseRpsResposta>("ConsultarNfseRpsResposta", "<CompNfse><Nfse><InfNfse /></Nfse></CompNfse>"));
        // Here the Item is the CompNfse itself, not a list, because this reply answers about one
        // RPS.
        Assert.NotNull(Assert.IsType<nfsetipos.tcCompNfse>(nota.Item).Nfse.InfNfse);
    }

    [Fact]
    public void ConverteConsultarNfseResposta_mensagens_e_notas()
    {
        nfsetipos.ConsultarNfseFaixaResposta mensagens = plugin.ConverteConsultarNfseResposta(Le<nfse_imperatriz.ConsultarNfseFaixaResposta>("ConsultarNfseFaixaResposta", MENSAGENS));
        Assert.Equal("E86", Assert.IsType<nfsetipos.ListaMensagemRetorno>(mensagens.Item).MensagemRetorno.Single().Codigo);

        nfsetipos.ConsultarNfseFaixaResposta notas = plugin.ConverteConsultarNfseResposta(Le<nfse_imperatriz.ConsultarNfseFaixaResposta>("ConsultarNfseFaixaResposta", NOTAS));
        Assert.Equal("2.00", Assert.IsType<nfsetipos.ConsultarNfseFaixaRespostaListaNfse>(notas.Item).CompNfse.Single().Nfse.versao);
    }

    [Fact]
    public void VerificaNumeroNfseParam_mantem_o_numero_da_prefeitura_so_com_s()
    {
        // For provider 11222333000181 the whole 15-digit number is kept. For provider
        // 44555666000110 the same number, 202600000000123, comes back as 123, and in the third
        // case 000045 comes back as 45, with the leading zeros gone.
        Assert.Equal("202600000000123", plugins.plugin_imperatriz.VerificaNumeroNfseParam("11222333000181", "202600000000123"));
        Assert.Equal("123", plugins.plugin_imperatriz.VerificaNumeroNfseParam("44555666000110", "202600000000123"));
        Assert.Equal("45", plugins.plugin_imperatriz.VerificaNumeroNfseParam("00000000000000", "000045"));
    }

    [Fact]
    public void RetornItemLista_e_SelecionaUF_com_valor_conhecido_e_desconhecido()
    {
        Assert.Equal(nfse_imperatriz.tsItemListaServico.Item1401, plugin.RetornItemLista("14.01"));
        // The item code is accepted with or without its dot, and an unknown code such as 99.99
        // falls back to Item0101.
        Assert.Equal(nfse_imperatriz.tsItemListaServico.Item1401, plugin.RetornItemLista("1401"));
        Assert.Equal(nfse_imperatriz.tsItemListaServico.Item0101, plugin.RetornItemLista("99.99"));
        Assert.Equal(nfse_imperatriz.tsUf.MA, plugin.SelecionaUF("ma"));
        // The state code is matched without regard to case, and an unknown code such as EX falls
        // back to DF.
        Assert.Equal(nfse_imperatriz.tsUf.DF, plugin.SelecionaUF("EX"));
    }
}
