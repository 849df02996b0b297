// Stand-in for the city's NFS-e web service (Manaus), for runs and tests on this machine. It
// answers the SOAP calls of the plug-in's proxies and of its hand built envelope, picking the
// service by the body's <Service>.Execute element, and keeps lots and NFS-e in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace stubs
{
    public class ServicoManaus
    {
        static readonly XNamespace Ws = "http://www.e-nfs.com.br";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        readonly HttpListener listener = new HttpListener();
        readonly XElement prestadores;
        readonly List<XElement> notas = new List<XElement>();
        readonly Dictionary<string, List<XElement>> lotes = new Dictionary<string, List<XElement>>();
        int ultimaNota;
        int ultimoProtocolo;

        public ServicoManaus(string url)
        {
            listener.Prefixes.Add(url);
            prestadores = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prestadores.xml"));
        }

        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://localhost:8085/";
            new ServicoManaus(url).Inicia();
            Console.WriteLine("Servico NFS-e de Manaus (stand-in) em " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            listener.Start();
            Thread atendimento = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Atende(listener.GetContext()); }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                }
            });
            atendimento.IsBackground = true;
            atendimento.Start();
        }

        public void Para()
        {
            listener.Stop();
        }

        void Atende(HttpListenerContext contexto)
        {
            string corpo;
            try
            {
                XElement chamada = XDocument.Load(contexto.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                string servico = chamada.Name.LocalName.Replace(".Execute", "");
                XElement saida = Responde(servico, chamada.Element(Ws + "Nfsedadosmsg").Value);
                corpo = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
                    new XElement(Soap + "Body", new XElement(Ws + (servico + ".ExecuteResponse"),
                        new XElement(Ws + "Outputxml", saida.ToString(SaveOptions.DisableFormatting))))).ToString(SaveOptions.DisableFormatting);
                contexto.Response.ContentType = "text/xml; charset=utf-8";
            }
            catch (Exception e)
            {
                contexto.Response.StatusCode = 500;
                corpo = e.Message;
            }
            byte[] dados = Encoding.UTF8.GetBytes(corpo);
            contexto.Response.OutputStream.Write(dados, 0, dados.Length);
            contexto.Response.Close();
        }

        XElement Responde(string servico, string dados)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(dados);
            XElement envio = XElement.Parse(dados);

            switch (servico)
            {
                case "RecepcionarLoteRPS":
                    return Recebe(doc, envio);
                case "ConsultarLoteRps":
                    List<XElement> emitidas;
                    if (!lotes.TryGetValue(Cnpj(envio) + "/" + envio.Element("Protocolo").Value, out emitidas))
                        return Erro("ConsultarLoteRpsResposta", "E403", "Protocolo nao encontrado para este prestador.",
                            "Informe o protocolo recebido no envio do lote.");
                    return new XElement("ConsultarLoteRpsResposta", new XElement("ListaNfse", emitidas));
                case "ConsultarNfsePorRps":
                    XElement porRps = NotaDoRps(Cnpj(envio), envio.Element("IdentificacaoRps"));
                    if (porRps == null)
                        return Erro("ConsultarNfseRpsResposta", "E404", "RPS nao convertido em NFS-e.",
                            "Confira numero, serie e tipo do RPS.");
                    return new XElement("ConsultarNfseRpsResposta", porRps);
                case "ConsultarNfse":
                    XElement porNumero = notas.FirstOrDefault(n => Cnpj(n) == Cnpj(envio) &&
                        Inf(n).Element("Numero").Value == envio.Element("NumeroNfse").Value);
                    if (porNumero == null)
                        return Erro("ConsultarNfseResposta", "E404", "NFS-e nao encontrada.", "Confira o numero da NFS-e.");
                    return new XElement("ConsultarNfseResposta", new XElement("ListaNfse", porNumero));
                default:
                    return Erro(servico + "Resposta", "E400", "Servico nao atendido.", "");
            }
        }

        /// <summary>
        /// Reception of a lot: every signature must verify, each InfRps and the LoteRps must be
        /// signed by reference to their id, and the provider must be registered. Each RPS becomes
        /// an NFS-e at once. A synchronous lot holding an RPS already converted is refused whole,
        /// with the lot's message list (ListaMensagemRetornoLote).
        /// </summary>
        XElement Recebe(XmlDocument doc, XElement envio)
        {
            bool sincrono = envio.Name.LocalName == "EnviarLoteRpsSincronoEnvio";
            string raiz = sincrono ? "ConsultarLoteRpsResposta" : "EnviarLoteRpsResposta";

            List<string> assinados = new List<string>();
            foreach (XmlElement assinatura in doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml verificador = new SignedXml(doc);
                verificador.LoadXml(assinatura);
                if (!verificador.CheckSignature())
                    return Erro(raiz, "E401", "Assinatura invalida.", "Assine o lote com o certificado do prestador.");
                assinados.AddRange(verificador.SignedInfo.References.Cast<Reference>().Select(r => r.Uri));
            }
            if (envio.Descendants().Any(e => (e.Name == "InfRps" || e.Name == "LoteRps") && !assinados.Contains("#" + (string)e.Attribute("id"))))
                return Erro(raiz, "E401", "RPS ou lote sem assinatura.", "Assine cada RPS e o lote com o certificado do prestador.");

            XElement lote = envio.Element("LoteRps");
            XElement prestador = prestadores.Elements("Prestador").FirstOrDefault(p => p.Element("Cnpj").Value == lote.Element("Cnpj").Value);
            if (prestador == null)
                return Erro(raiz, "E402", "Prestador nao cadastrado no municipio.", "Informe o CNPJ de um prestador cadastrado.");
            XElement repetido = lote.Descendants("IdentificacaoRps").FirstOrDefault(rps => sincrono && NotaDoRps(lote.Element("Cnpj").Value, rps) != null);
            if (repetido != null)
                return new XElement(raiz, new XElement("ListaMensagemRetornoLote", new XElement("MensagemRetorno", repetido,
                    new XElement("Codigo", "E10"), new XElement("Mensagem", "RPS ja convertido em NFS-e."))));

            string protocolo = (++ultimoProtocolo).ToString();
            List<XElement> emitidas = lote.Element("ListaRps").Elements("Rps").Select(rps => Emite(rps.Element("InfRps"), prestador)).ToList();
            lotes[lote.Element("Cnpj").Value + "/" + protocolo] = emitidas;
            notas.AddRange(emitidas);

            if (sincrono)
                return new XElement(raiz, new XElement("ListaNfse", emitidas));
            return new XElement(raiz, lote.Element("NumeroLote"), new XElement("DataRecebimento", Agora()),
                new XElement("Protocolo", protocolo));
        }

        XElement Emite(XElement rps, XElement prestador)
        {
            string numero = (++ultimaNota).ToString();
            string dataRps = rps.Element("DataEmissao").Value;
            return new XElement("CompNfse", new XElement("Nfse", new XElement("InfNfse",
                new XAttribute("id", "nfse" + numero),
                new XElement("Numero", numero),
                new XElement("CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper()),
                new XElement("DataEmissao", Agora()),
                rps.Element("IdentificacaoRps"),
                new XElement("DataEmissaoRps", dataRps),
                rps.Element("NaturezaOperacao"),
                rps.Element("OptanteSimplesNacional"),
                rps.Element("IncentivadorCultural"),
                new XElement("Competencia", dataRps),
                rps.Element("Servico"),
                new XElement("PrestadorServico",
                    new XElement("IdentificacaoPrestador", prestador.Element("Cnpj"), prestador.Element("InscricaoMunicipal")),
                    prestador.Element("RazaoSocial"), prestador.Element("Endereco")),
                new XElement("TomadorServico", rps.Element("Tomador")?.Elements()),
                new XElement("OrgaoGerador", new XElement("CodigoMunicipio", "1302603"), new XElement("Uf", "AM")))));
        }

        XElement NotaDoRps(string cnpj, XElement identificacaoRps)
        {
            return notas.LastOrDefault(n => Cnpj(n) == cnpj && XNode.DeepEquals(Inf(n).Element("IdentificacaoRps"), identificacaoRps));
        }

        static XElement Inf(XElement compNfse)
        {
            return compNfse.Element("Nfse").Element("InfNfse");
        }

        static string Cnpj(XElement elemento)
        {
            XElement prestador = elemento.Name == "CompNfse" ? Inf(elemento).Element("PrestadorServico").Element("IdentificacaoPrestador") : elemento.Element("Prestador");
            return prestador.Element("Cnpj").Value;
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        static XElement Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return new XElement(raiz, new XElement("ListaMensagemRetorno", new XElement("MensagemRetorno",
                new XElement("Codigo", codigo), new XElement("Mensagem", mensagem), new XElement("Correcao", correcao))));
        }
    }
}
