/*
 * Checks the plug-in's conversions between the host's types (nfsetipos) and the city's types
 * (nfse_manaus) without calling any service. Requests are built from the sample lot or by hand,
 * then converted, and then serialized, signed or validated with the nfsecomum helpers. Responses
 * written in the city's XML are deserialized and converted back. The static helpers at the top
 * turn XML strings into objects and objects into XmlDocuments, which AssinadorXml and ValidadorXml
 * work on.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
using Funcoes;
using nfsecomum;
using plugins;
using Xunit;

/// <summary>
/// The plug-in's public conversions and the nfsecomum helpers, called as plugin_manaus calls them.
/// </summary>
public class ConversaoTests
{
    /// <summary>
    /// One NFS-e in the city's layout, shared by the response tests. It has services of 1000 with
    /// only PIS 6.5 retained, NaturezaOperacao 4 and a numeric CEP, and the tests below read these
    /// back in host form.
    /// </summary>
    const string CompNfseManaus =
        "<CompNfse><Nfse><InfNfse id=\"nfse7\"><Numero>7</Numero><CodigoVerificacao>AB12CD34</CodigoVerificacao>" +
        "<DataEmissao>2026-12-13T10:00:00</DataEmissao><IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
        "<DataEmissaoRps>2026-12-13T09:00:00</DataEmissaoRps><NaturezaOperacao>4</NaturezaOperacao>" +
        "<Servico><Valores><ValorServicos>1000</ValorServicos><ValorPis>6.5</ValorPis><IssRetido>2</IssRetido></Valores>" +
        "<ItemListaServico>1701</ItemListaServico><Discriminacao>Consultoria</Discriminacao><CodigoMunicipio>1302603</CodigoMunicipio></Servico>" +
        "<PrestadorServico><IdentificacaoPrestador><Cnpj>11222333000181</Cnpj></IdentificacaoPrestador><Endereco><Cep>69010001</Cep></Endereco></PrestadorServico>" +
        "<TomadorServico><IdentificacaoTomador><CpfCnpj><Cpf>12345678909</Cpf></CpfCnpj></IdentificacaoTomador></TomadorServico>" +
        "<OrgaoGerador><CodigoMunicipio>1302603</CodigoMunicipio><Uf>AM</Uf></OrgaoGerador></InfNfse></Nfse></CompNfse>";

    readonly plugin_manaus plugin = new plugin_manaus();

    static T Le<T>(string xml)
    {
        return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
    }

    /// <summary>
    /// Serializes through a string and reloads it, giving the DOM that the signer and the schema
    /// validator change and read in place.
    /// </summary>
    static XmlDocument Serializa(object objeto)
    {
        StringWriter escritor = new StringWriter();
        new XmlSerializer(objeto.GetType()).Serialize(escritor, objeto);
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(escritor.ToString());
        return doc;
    }

    /// <summary>
    /// Every XML-DSig Signature element, in document order.
    /// </summary>
    static XmlElement[] Assinaturas(XmlDocument doc)
    {
        return doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().ToArray();
    }

    /// <summary>
    /// CheckSignature without arguments checks the digests and the signature value with the key
    /// carried in the signature's KeyInfo.
    /// </summary>
    static bool Confere(XmlDocument doc, XmlElement assinatura)
    {
        SignedXml verificador = new SignedXml(doc);
        verificador.LoadXml(assinatura);
        return verificador.CheckSignature();
    }

    /// <summary>
    /// Converts the whole lot and keeps only the first RPS's InfRps.
    /// </summary>
    nfse_manaus.tcInfRps ConverteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
    {
        return plugin.ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio).LoteRps.ListaRps[0].InfRps;
    }

    [Fact]
    public void Lote_convertido_e_assinado_passa_no_schema_e_as_assinaturas_conferem()
    {
        nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Amostra.Lote("11222333000181", "1", "h");
        XmlDocument doc = Serializa(plugin.ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio));
        // The RPS signature is placed in Rps, inside LoteRps, so the lot signature made next also
        // covers it.
        AssinadorXml.AssinaXML(Amostra.Certificado(), "InfRps", "id", null, ref doc);
        AssinadorXml.AssinaXML(Amostra.Certificado(), "LoteRps", "id", null, ref doc);

        // Validation runs on the signed document, so the schema must accept the Signature elements
        // where the signer put them.
        ValidadorXml.ValidaXML("", "nfse_manaus.xsd", doc);
        XmlElement[] assinaturas = Assinaturas(doc);
        // References are compared in document order: R1 for the RPS, then lote1 for the lot, both
        // taken from the id attributes of the converted sample.
        Assert.Equal(new[] { "#R1", "#lote1" },
            assinaturas.Select(a => a.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl)[0].Attributes["URI"].Value));
        Assert.Equal("Rps", assinaturas[0].ParentNode.Name);
        Assert.All(assinaturas, a => Assert.True(Confere(doc, a)));

        // ValorServicos lies inside InfRps and so inside LoteRps, so changing it after signing
        // must break both digests.
        doc.GetElementsByTagName("ValorServicos")[0].InnerText = "1.00";
        Assert.All(assinaturas, a => Assert.False(Confere(doc, a)));
    }

    [Fact]
    public void Documento_que_o_schema_recusa_lanca_excecao_com_as_mensagens()
    {
        nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Amostra.Lote("11222333000181", "1", "h");
        XmlDocument doc = Serializa(plugin.ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio));
        // Removes the first Cnpj in document order. The failure must come as an exception whose
        // message names the schema file and the element InscricaoMunicipal that the validator
        // reports.
        XmlNode cnpj = doc.GetElementsByTagName("Cnpj")[0];
        cnpj.ParentNode.RemoveChild(cnpj);

        Exception erro = Assert.ThrowsAny<Exception>(() => ValidadorXml.ValidaXML("", "nfse_manaus.xsd", doc));
        Assert.Contains("nfse_manaus.xsd", erro.Message);
        Assert.Contains("InscricaoMunicipal", erro.Message);
    }

    /// <summary>
    /// Pairs of host ExigibilidadeISS and city NaturezaOperacao, for example 4 gives 1 and 9 gives
    /// 0.
    /// </summary>
    [Theory]
    [InlineData(4, 1)]
    [InlineData(2, 3)]
    [InlineData(5, 4)]
    [InlineData(6, 5)]
    [InlineData(7, 6)]
    [InlineData(9, 0)]
    public void ExigibilidadeISS_vira_NaturezaOperacao(int exigibilidade, int natureza)
    {
        nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Amostra.Lote("11222333000181", "1", "h");
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = (sbyte)exigibilidade;

        Assert.Equal(natureza, ConverteRps(envio).NaturezaOperacao);
    }

    [Fact]
    public void Valores_base_de_calculo_liquido_aliquota_e_item_da_lista()
    {
        nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Amostra.Lote("11222333000181", "1", "h");
        nfsetipos.tcDadosServico servico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
        servico.Valores.ValorDeducoes = 100;
        servico.Valores.ValorDeducoesSpecified = true;
        servico.Valores.DescontoIncondicionado = 50;
        servico.Valores.DescontoIncondicionadoSpecified = true;
        servico.Valores.ValorCofins = 30;
        servico.Valores.ValorCofinsSpecified = true;
        // ValorInss is set without ValorInssSpecified, so the converter must leave it out of the
        // net value, as the expected sum shows.
        servico.Valores.ValorInss = 99;

        nfse_manaus.tcDadosServico destino = ConverteRps(envio).Servico;

        // 850 is 1000 less the 100 of deductions and the 50 of unconditional discount. The net
        // value takes from 1000 the discount, PIS 6.5, COFINS 30 and the 50 of ISS retained.
        Assert.Equal(850m, destino.Valores.BaseCalculo);
        Assert.Equal(50m, destino.Valores.ValorIssRetido);
        Assert.Equal(1000m - 50m - 6.5m - 30m - 50m, destino.Valores.ValorLiquidoNfse);
        Assert.Equal(0.05m, destino.Valores.Aliquota);
        Assert.Equal("1701", destino.ItemListaServico);
    }

    [Fact]
    public void Tomador_inscricao_municipal_so_na_cidade_do_servico_e_cep_que_nao_e_numero()
    {
        nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Amostra.Lote("11222333000181", "1", "h");
        // The sample tomador keeps its municipal registration because it is in the service's city;
        // moving the tomador to 1302604 must drop it.
        Assert.Equal("99887766", ConverteRps(envio).Tomador.IdentificacaoTomador.InscricaoMunicipal);

        nfsetipos.tcEndereco endereco = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco;
        endereco.CodigoMunicipio = 1302604;
        // A CEP with a hyphen is not a number, so the city's numeric Cep becomes 0 but is still
        // marked as specified and is still written.
        endereco.Cep = "69010-060";
        nfse_manaus.tcDadosTomador tomador = ConverteRps(envio).Tomador;

        Assert.Null(tomador.IdentificacaoTomador.InscricaoMunicipal);
        Assert.Equal(0, tomador.Endereco.Cep);
        Assert.True(tomador.Endereco.CepSpecified);
    }

    /// <summary>
    /// The 15-character form is the host's number, the year followed by eleven zero-padded digits,
    /// and it is cut back to the city's number. A shorter number passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData("202600000000123", "123")]
    [InlineData("123", "123")]
    public void ConsultarNfse_numero_de_15_caracteres_vira_o_numero_da_cidade(string numero, string esperado)
    {
        nfsetipos.ConsultarNfseFaixaEnvio envio = new nfsetipos.ConsultarNfseFaixaEnvio();
        envio.Prestador = new nfsetipos.tcIdentificacaoPrestador { CpfCnpj = new nfsetipos.tcCpfCnpj { Item = "11222333000181" } };
        envio.Faixa = new nfsetipos.ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = numero };

        Assert.Equal(esperado, plugin.ConverteConsultarNfseEnvio(envio).NumeroNfse);
    }

    [Fact]
    public void Cancelamento_pedido_e_confirmacao()
    {
        nfsetipos.CancelarNfseEnvio pedido = new nfsetipos.CancelarNfseEnvio();
        pedido.Pedido = new nfsetipos.tcPedidoCancelamento { InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento() };
        pedido.Pedido.InfPedidoCancelamento.Id = "c1";
        pedido.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;
        // Spaces around the host number are trimmed before the year and the padding are cut off,
        // which leaves 45.
        pedido.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse
        {
            Numero = " 202600000000045 ",
            CpfCnpj = new nfsetipos.tcCpfCnpj { Item = "11222333000181" },
            CodigoMunicipio = 1302603
        };

        nfse_manaus.tcInfPedidoCancelamento convertido = plugin.ConverteCancelarNfseEnvio(pedido).Pedido.InfPedidoCancelamento;
        Assert.Equal("c1", convertido.id);
        Assert.Equal("45", convertido.IdentificacaoNfse.Numero);
        Assert.Equal("11222333000181", convertido.IdentificacaoNfse.Cnpj);
        // The numeric cancellation code becomes the city's string code.
        Assert.Equal("2", convertido.CodigoCancelamento);

        // The city's answer has spaces around the code, and converting back must still read it as
        // 2.
        nfse_manaus.CancelarNfseResposta confirmacao = Le<nfse_manaus.CancelarNfseResposta>(
            "<CancelarNfseResposta><Cancelamento><Confirmacao><Pedido><InfPedidoCancelamento id=\"c1\"><IdentificacaoNfse>" +
            "<Numero>45</Numero><Cnpj>11222333000181</Cnpj><CodigoMunicipio>1302603</CodigoMunicipio></IdentificacaoNfse>" +
            "<CodigoCancelamento> 2 </CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
            "<DataHoraCancelamento>2026-12-13T10:00:00</DataHoraCancelamento></Confirmacao></Cancelamento></CancelarNfseResposta>");

        nfsetipos.tcCancelamentoNfse cancelamento = ((nfsetipos.RetCancelamento)plugin.ConverteCancelarNfseResposta(confirmacao).Item).NfseCancelamento[0];
        nfsetipos.tcInfPedidoCancelamento inf = cancelamento.Confirmacao.Pedido.InfPedidoCancelamento;
        // The converted cancellation gets version 2.00, and the city's DataHoraCancelamento
        // becomes DataHora.
        Assert.Equal("2.00", cancelamento.versao);
        Assert.Equal(2, inf.CodigoCancelamento);
        Assert.Equal("c1", inf.Id);
        Assert.Equal("45", inf.IdentificacaoNfse.Numero);
        Assert.Equal("11222333000181", inf.IdentificacaoNfse.CpfCnpj.Item);
        Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), cancelamento.Confirmacao.DataHora);
    }

    [Fact]
    public void Complementos_do_configurador_e_numero_da_nfse_para_o_host()
    {
        // These values come from the configurator data for the test CNPJs. One provider has a
        // Timeout and the other only EnvioWsdl, while an unknown CNPJ or a missing key gives an
        // empty string.
        Assert.Equal("120", FunGenericas.BuscaComplementosConfigurador("11222333000181", "Timeout"));
        Assert.Equal("nao", FunGenericas.BuscaComplementosConfigurador("44555666000172", "EnvioWsdl"));
        Assert.Equal("", FunGenericas.BuscaComplementosConfigurador("44555666000172", "Timeout"));
        Assert.Equal("", FunGenericas.BuscaComplementosConfigurador("99999999000199", "EnvioWsdl"));

        // For the first provider the city's number 7 is widened to the host's 15-character form,
        // the year plus 00000000007. The second provider gets it unchanged.
        Assert.Equal(DateTime.Now.Year + "00000000007", FunGenericas.VerificaNumeroNfseParam("11222333000181", "7"));
        Assert.Equal("7", FunGenericas.VerificaNumeroNfseParam("44555666000172", "7"));
    }

    [Fact]
    public void Nfse_da_cidade_valor_liquido_desconta_as_retencoes_informadas()
    {
        nfsetipos.ConsultarLoteRpsResposta resposta = plugin.ConverteConsultarLoteRpsResposta(
            Le<nfse_manaus.ConsultarLoteRpsResposta>("<ConsultarLoteRpsResposta><ListaNfse>" + CompNfseManaus + "</ListaNfse></ConsultarLoteRpsResposta>"));

        nfsetipos.tcInfNfse nfse = ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse[0].Nfse.InfNfse;
        // A lot answer that holds ListaNfse is given Situacao 4.
        Assert.Equal(4, resposta.Situacao);
        Assert.Equal("7", nfse.Numero);
        // 993.5 is the 1000 of services less PIS 6.5, the only retention in the sample.
        Assert.Equal(993.5m, nfse.ValoresNfse.ValorLiquidoNfse);
        // City NaturezaOperacao 4 maps back to ExigibilidadeISS 5, the reverse of the pair 5 to 4
        // in the theory above.
        Assert.Equal(5, nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS);
        Assert.Equal("69010001", nfse.EnderecoPrestadorServico.Cep);
    }

    [Fact]
    public void ConsultarNfseRps_resposta_com_mensagens_ou_com_a_nfse()
    {
        // The raw XML is passed next to the object. An empty Correcao must come out as null, not
        // as an empty string.
        string mensagens = "<ConsultarNfseRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E404</Codigo>" +
            "<Mensagem>RPS nao encontrado</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
        nfsetipos.ConsultarNfseRpsResposta comMensagens = plugin.ConverteConsultarNfseRpsResposta(
            Le<nfse_manaus.ConsultarNfseRpsResposta>(mensagens), mensagens);
        nfsetipos.tcMensagemRetorno mensagem = ((nfsetipos.ListaMensagemRetorno)comMensagens.Item).MensagemRetorno[0];
        Assert.Equal("E404", mensagem.Codigo);
        Assert.Null(mensagem.Correcao);

        // With a CompNfse directly under the root, Item holds the NFS-e instead of the messages.
        string nfse = "<ConsultarNfseRpsResposta>" + CompNfseManaus + "</ConsultarNfseRpsResposta>";
        nfsetipos.ConsultarNfseRpsResposta comNfse = plugin.ConverteConsultarNfseRpsResposta(
            Le<nfse_manaus.ConsultarNfseRpsResposta>(nfse), nfse);
        Assert.Equal("AB12CD34", ((nfsetipos.tcCompNfse)comNfse.Item).Nfse.InfNfse.CodigoVerificacao);
    }
}
