// The host's part: creates the plug-in as an IPluginSolucao, reads the request of the operation
// from an XML file and prints the answer.
// Use: exemplo.exe versao | urls
//      exemplo.exe <operacao> <pedido.xml> <url> <certificado.pfx> <senha>
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

class Programa
{
    /// <summary>
    /// args[0] picks the operation. "versao" and "urls" read nothing else, while every other value
    /// needs args[1] to args[4] (request file, address, PFX file, password); a shorter array throws
    /// IndexOutOfRangeException.
    /// </summary>
    static void Main(string[] args)
    {
        IPluginSolucao plugin = new plugins.plugin_manaus();
        // The plug-in writes its answer into resposta through ref. An operation name the switch
        // does not match leaves it "", so an empty line is printed.
        string resposta = "";

        if (args[0] == "versao")
            plugin.Versao(ref resposta);
        else if (args[0] == "urls")
        {
            string homologacao = "";
            plugin.RetornaURLs(ref resposta, ref homologacao);
            resposta += Environment.NewLine + homologacao;
        }
        else
        {
            string url = args[2];
            // The certificate is opened before the switch, so even an unknown operation fails when
            // the PFX file or its password is wrong.
            X509Certificate2 certificado = new X509Certificate2(args[3], args[4]);
            switch (args[0])
            {
                case "enviar":
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "enviar-sincrono":
                    // The literals fill the tentativas and intervalo parameters: one attempt,
                    // interval 0.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 1, 0, ref resposta);
                    break;
                case "consultar-lote":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultar-rps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultar-nfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
            }
        }
        Console.WriteLine(resposta);
    }

    /// <summary>
    /// Deserializes the whole file as T. The root element has to match T's XmlRoot name and
    /// namespace, or XmlSerializer throws InvalidOperationException; the using disposes the reader
    /// on both paths.
    /// </summary>
    static T Le<T>(string arquivo)
    {
        using (StreamReader leitor = new StreamReader(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
    }
}
