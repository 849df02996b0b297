using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

/// <summary>
/// The stand-in for the city's web service, started once on a free loopback port.
/// </summary>
public class ServicoLocal : IDisposable
{
    public readonly string Url;
    readonly stubs.ServicoManaus servico;

    public ServicoLocal()
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
        // that HttpListener can then take that port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        Url = "http://localhost:" + ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        // HttpListener prefixes must end with a slash. Url itself is kept without it because the
        // plug-in appends paths such as /arecepcionarloterps.
        servico = new stubs.ServicoManaus(Url + "/");
        servico.Inicia();
    }

    public void Dispose()
    {
        // Stopping the listener ends the loop of the service's background thread.
        servico.Para();
    }
}

/// <summary>
/// One test a job, through plugin_manaus as the host calls it, against the stand-in.
/// </summary>
public class OperacoesTests : IClassFixture<ServicoLocal>
{
    /// <summary>
    /// Most answers the plug-in hands back use this namespace. The refused synchronous lot below is
    /// read with plain names.
    /// </summary>
    static readonly XNamespace Abrasf = "http://www.abrasf.org.br/nfse.xsd";
    const string Prestador = "11222333000181";

    readonly IPluginSolucao plugin = new plugin_manaus();
    readonly string url;

    public OperacoesTests(ServicoLocal servico)
    {
        url = servico.Url;
    }

    XElement Envia(BeltaroEnviarLoteRpsEnvio envio)
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRps(envio, url, Amostra.Certificado(), ref resposta);
        return XElement.Parse(resposta);
    }

    XElement ConsultaLote(string protocolo)
    {
        BeltaroConsultarLoteRpsEnvio envio = new BeltaroConsultarLoteRpsEnvio { Ambiente = "h" };
        envio.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Protocolo = protocolo, Prestador = Identificacao() };
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(envio, url, Amostra.Certificado(), ref resposta);
        return XElement.Parse(resposta);
    }

    /// <summary>
    /// Series A and the default type 1 match the sample lot's RPS.
    /// </summary>
    XElement ConsultaRps(string numero, sbyte tipo = 1)
    {
        BeltaroConsultarNfseRpsEnvio envio = new BeltaroConsultarNfseRpsEnvio { Ambiente = "h" };
        envio.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio
        {
            IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = tipo },
            Prestador = Identificacao()
        };
        string resposta = "";
        plugin.BeltaroConsultarNfseRps(envio, url, Amostra.Certificado(), ref resposta);
        return XElement.Parse(resposta);
    }

    static tcIdentificacaoPrestador Identificacao()
    {
        return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = Prestador }, InscricaoMunicipal = "12345678" };
    }

    /// <summary>
    /// Text of the first descendant with this ABRASF name. First throws when there is none, which
    /// fails the test.
    /// </summary>
    static string Valor(XElement resposta, string elemento)
    {
        return resposta.Descendants(Abrasf + elemento).First().Value;
    }

    static string NumeroParaOHost(string numero)
    {
        // Host form of a city NFS-e number: the year followed by the number padded to eleven
        // digits, 15 characters in all.
        return DateTime.Now.Year + numero.PadLeft(11, '0');
    }

    [Fact]
    public void Versao_e_urls()
    {
        string versao = "", producao = "", homologacao = "";
        plugin.Versao(ref versao);
        plugin.RetornaURLs(ref producao, ref homologacao);

        Assert.Equal("8", versao);
        Assert.Equal("https://nfse-prd.manaus.am.gov.br/nfse/servlet", producao);
        Assert.Equal("https://nfsev-prd.manaus.am.gov.br/nfsev/servlet", homologacao);
    }

    [Fact]
    public void EnviarLoteRps_em_homologacao_devolve_o_protocolo_e_grava_o_arquivo_do_protocolo()
    {
        // The protocol file is written under lotes in the working folder, named by CNPJ and
        // protocol, with one line each for RPS number, series and type.
        XElement resposta = Envia(Amostra.Lote(Prestador, "101", "h"));

        string protocolo = Valor(resposta, "Protocolo");
        Assert.Equal("1", Valor(resposta, "NumeroLote"));
        Assert.Equal(new[] { "101", "A", "1" }, File.ReadAllLines("lotes\\" + Prestador + "\\" + protocolo));
    }

    [Fact]
    public void EnviarLoteRps_em_producao_sem_wsdl_passa_por_Transmite()
    {
        // The second provider has EnvioWsdl set to nao, so the plug-in sends through Transmite,
        // and plugin.log records that call with the full service URL. The ampersand in the
        // description must get through that path too.
        BeltaroEnviarLoteRpsEnvio envio = Amostra.Lote("44555666000172", "102", "p");
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = "Consultoria & suporte";
        XElement resposta = Envia(envio);

        Assert.NotEmpty(Valor(resposta, "Protocolo"));
        Assert.Contains("Transmite(): " + url + "/arecepcionarloterps", File.ReadAllText(Amostra.Arquivo("plugin.log")));
    }

    [Fact]
    public void EnviarLoteRpsSincrono_devolve_a_nfse_emitida()
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRpsSincrono(Amostra.Lote(Prestador, "103", "h"), url, Amostra.Certificado(), 1, 0, ref resposta);
        XElement lote = XElement.Parse(resposta);

        Assert.Equal("4", Valor(lote, "Situacao"));
        Assert.Equal("103", Valor(lote.Descendants(Abrasf + "IdentificacaoRps").First(), "Numero"));
        // Trailing zeros are trimmed so that 993.50 and 993.5 both match.
        Assert.Equal("993.5", Valor(lote, "ValorLiquidoNfse").TrimEnd('0'));
        Assert.Equal("1302603", Valor(lote.Element(Abrasf + "ListaNfse").Descendants(Abrasf + "OrgaoGerador").First(), "CodigoMunicipio"));

        // Sending RPS 103 again makes the service refuse the whole lot with E10 in
        // ListaMensagemRetornoLote. The plug-in returns this with Situacao 3 and without a
        // namespace.
        plugin.BeltaroEnviarLoteRpsSincrono(Amostra.Lote(Prestador, "103", "h"), url, Amostra.Certificado(), 1, 0, ref resposta);
        XElement repetido = XElement.Parse(resposta);
        Assert.Equal("3", repetido.Element("Situacao").Value);
        Assert.Equal("E10", repetido.Element("ListaMensagemRetornoLote").Descendants("Codigo").First().Value);
    }

    [Fact]
    public void ConsultarLoteRps_de_um_lote_enviado_devolve_a_nfse()
    {
        string protocolo = Valor(Envia(Amostra.Lote(Prestador, "104", "h")), "Protocolo");
        XElement lote = ConsultaLote(protocolo);

        Assert.Equal("4", Valor(lote, "Situacao"));
        Assert.Equal("104", Valor(lote.Descendants(Abrasf + "IdentificacaoRps").First(), "Numero"));
        // RazaoSocial comes from the service's provider record for this CNPJ, not from the lot.
        Assert.Equal("JOAO DA SILVA", Valor(lote, "RazaoSocial"));
    }

    [Fact]
    public void ConsultarLoteRps_com_E403_consulta_pelo_rps_do_arquivo_do_protocolo()
    {
        Envia(Amostra.Lote(Prestador, "105", "h"));
        // The service does not know protocol 9999 and answers E403. The plug-in then reads this
        // hand-written protocol file and asks for RPS 105 instead, and still answers as a lot
        // query.
        Directory.CreateDirectory("lotes\\" + Prestador);
        File.WriteAllLines("lotes\\" + Prestador + "\\9999", new[] { "105", "A", "1" });

        XElement lote = ConsultaLote("9999");

        Assert.Equal("ConsultarLoteRpsResposta", lote.Name.LocalName);
        Assert.Equal("4", Valor(lote, "Situacao"));
        Assert.Equal("105", Valor(lote.Descendants(Abrasf + "IdentificacaoRps").First(), "Numero"));
        // After this fallback the NFS-e number is in the host's 15-character form.
        Assert.Equal(15, Valor(lote, "Numero").Length);
    }

    [Fact]
    public void ConsultarNfseRps_encontrada_e_nao_encontrada()
    {
        // The lot query gives the city's number, while the query by RPS must give the same number
        // in host form.
        string numeroNfse = Valor(ConsultaLote(Valor(Envia(Amostra.Lote(Prestador, "106", "h")), "Protocolo")), "Numero");

        XElement encontrada = ConsultaRps("106");
        Assert.Equal(NumeroParaOHost(numeroNfse), Valor(encontrada, "Numero"));
        Assert.Equal("106", Valor(encontrada.Descendants(Abrasf + "IdentificacaoRps").First(), "Numero"));

        BeltaroEnviarLoteRpsEnvio tipo2 = Amostra.Lote(Prestador, "109", "h");
        // The RPS type must travel to the service and back, so this RPS is sent and queried as
        // type 2.
        tipo2.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = 2;
        Envia(tipo2);
        Assert.Equal("2", Valor(ConsultaRps("109", 2).Descendants(Abrasf + "IdentificacaoRps").First(), "Tipo"));

        // No RPS 999106 was ever sent, so the service answers E404 with a correction text.
        XElement naoEncontrada = ConsultaRps("999106");
        Assert.Equal("E404", Valor(naoEncontrada, "Codigo"));
        Assert.NotEmpty(Valor(naoEncontrada, "Correcao"));
    }

    [Fact]
    public void ConsultarNfse_pelo_numero_de_15_digitos()
    {
        string numeroNfse = Valor(ConsultaLote(Valor(Envia(Amostra.Lote(Prestador, "107", "h")), "Protocolo")), "Numero");
        // The host's 15-digit number is sent, and the city's number must come back.
        BeltaroConsultarNfseEnvio envio = new BeltaroConsultarNfseEnvio { Ambiente = "h" };
        envio.ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio
        {
            Prestador = Identificacao(),
            Faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = NumeroParaOHost(numeroNfse) }
        };

        string resposta = "";
        plugin.BeltaroConsultarNfse(envio, url, Amostra.Certificado(), ref resposta);
        XElement nfse = XElement.Parse(resposta).Element(Abrasf + "ListaNfse");

        Assert.Equal(numeroNfse, Valor(nfse, "Numero"));
        Assert.Equal("107", Valor(nfse.Descendants(Abrasf + "IdentificacaoRps").First(), "Numero"));
    }

    [Fact]
    public void CancelarNfse_nao_implementada()
    {
        string resposta = "";
        // An empty request is enough here. The answer only has to carry the not-implemented
        // message in the ABRASF namespace.
        plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), url, Amostra.Certificado(), ref resposta);
        XElement cancelamento = XElement.Parse(resposta);

        Assert.Equal(Abrasf + "CancelarNfseResposta", cancelamento.Name);
        Assert.Contains("CancelarNfse nao implementada", Valor(cancelamento, "Mensagem"));
    }

    [Fact]
    public void EnviarLoteRps_de_prestador_nao_cadastrado_devolve_as_mensagens()
    {
        // This CNPJ is not in the service's provider list, so E402 and its correction come back
        // instead of a protocol.
        XElement resposta = Envia(Amostra.Lote("99999999000199", "108", "h"));

        Assert.Equal("E402", Valor(resposta.Element(Abrasf + "ListaMensagemRetorno"), "Codigo"));
        Assert.NotEmpty(Valor(resposta, "Correcao"));
        Assert.Empty(resposta.Elements(Abrasf + "Protocolo"));
    }
}
