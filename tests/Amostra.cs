/*
 * Gives the tests their inputs: paths in the test output folder, the sample lot enviar.xml
 * deserialized with XmlSerializer and stamped with a chosen CNPJ, RPS number and environment, and
 * the test certificate. The assembly attribute below runs all tests one after another, because
 * they share the local service's state and the files written in the working folder.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsetipos;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The sample lot of exemplo/ and the test certificate, read as the host reads them.
/// </summary>
static class Amostra
{
    public static string Arquivo(string nome)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
    }

    public static BeltaroEnviarLoteRpsEnvio Lote(string cnpj, string numeroRps, string ambiente)
    {
        BeltaroEnviarLoteRpsEnvio envio;
        using (StreamReader leitor = new StreamReader(Arquivo("enviar.xml")))
            envio = (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio)).Deserialize(leitor);
        // Only the first RPS is changed, and the lot and that RPS are given the same CNPJ.
        tcInfDeclaracaoPrestacaoServico rps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = cnpj;
        rps.Prestador.CpfCnpj.Item = cnpj;
        rps.Rps.IdentificacaoRps.Numero = numeroRps;
        envio.Ambiente = ambiente;
        return envio;
    }

    public static X509Certificate2 Certificado()
    {
        return new X509Certificate2(Arquivo("certificado-teste.pfx"), "teste123");
    }
}
