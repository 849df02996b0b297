/*
 * Declares one SOAP client class per city service, each with a single Execute method that sends
 * two strings and returns one. A call passes the header and the data message. The framework wraps
 * them as Nfsecabecmsg and Nfsedadosmsg inside the request element named by SoapDocumentMethod,
 * posts it to the inherited Url and returns the text of the answer's Outputxml element. Every
 * homologation class derives from its production class and adds nothing, so both send identical
 * messages.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client proxies of the city's SOAP services (document/literal, wrapped). The answer comes back
// as text in Outputxml. Homologation serves the same contract at another address.
namespace proxy_produ_recepcionarLoteRps
{
    /// <summary>
    /// The binding attribute names the SOAP binding and namespace that the method attributes below
    /// refer to; each service here has its own binding name.
    /// </summary>
    [WebServiceBinding(Name = "RecepcionarLoteRPSSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public class RecepcionarLoteRPS : SoapHttpClientProtocol
    {
        /// <summary>
        /// Literal use with wrapped parameters makes each argument a child element named after its
        /// parameter, so renaming Nfsecabecmsg or Nfsedadosmsg changes the message sent.
        /// </summary>
        [SoapDocumentMethod("http://www.e-nfs.com.braction/ARECEPCIONARLOTERPS.Execute",
            RequestElementName = "RecepcionarLoteRPS.Execute", RequestNamespace = "http://www.e-nfs.com.br",
            ResponseElementName = "RecepcionarLoteRPS.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            // Invoke finds the method description by the name "Execute", so that string must match
            // the C# method name. Its result array holds the return value, the Outputxml string,
            // at index 0.
            return (string)Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg })[0];
        }
    }
}

namespace proxy_hom_recepcionarLoteRps
{
    /// <summary>
    /// Adds no members; the inherited Execute carries the same action and element names as
    /// production.
    /// </summary>
    public class RecepcionarLoteRPS : proxy_produ_recepcionarLoteRps.RecepcionarLoteRPS
    {
    }
}

namespace proxy_produ_consultarLoteRps
{
    [WebServiceBinding(Name = "ConsultarLoteRpsSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public class ConsultarLoteRps : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://www.e-nfs.com.braction/ACONSULTARLOTERPS.Execute",
            RequestElementName = "ConsultarLoteRps.Execute", RequestNamespace = "http://www.e-nfs.com.br",
            ResponseElementName = "ConsultarLoteRps.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            return (string)Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg })[0];
        }
    }
}

namespace proxy_hom_consultarLoteRps
{
    public class ConsultarLoteRps : proxy_produ_consultarLoteRps.ConsultarLoteRps
    {
    }
}

namespace proxy_produ_consultarRps
{
    [WebServiceBinding(Name = "ConsultarNfsePorRpsSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public class ConsultarNfsePorRps : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://www.e-nfs.com.braction/ACONSULTARNFSEPORRPS.Execute",
            RequestElementName = "ConsultarNfsePorRps.Execute", RequestNamespace = "http://www.e-nfs.com.br",
            ResponseElementName = "ConsultarNfsePorRps.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            return (string)Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg })[0];
        }
    }
}

namespace proxy_hom_consultarRps
{
    public class ConsultarNfsePorRps : proxy_produ_consultarRps.ConsultarNfsePorRps
    {
    }
}

namespace proxy_produ_consultarNfse
{
    [WebServiceBinding(Name = "ConsultarNfseSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public class ConsultarNfse : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://www.e-nfs.com.braction/ACONSULTARNFSE.Execute",
            RequestElementName = "ConsultarNfse.Execute", RequestNamespace = "http://www.e-nfs.com.br",
            ResponseElementName = "ConsultarNfse.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            return (string)Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg })[0];
        }
    }
}

namespace proxy_hom_consultarNfse
{
    public class ConsultarNfse : proxy_produ_consultarNfse.ConsultarNfse
    {
    }
}

namespace proxy_produ_consultarSituacaoLoteRps
{
    [WebServiceBinding(Name = "ConsultarSituacaoLoteRpsSoapBinding", Namespace = "http://www.e-nfs.com.br")]
    public class ConsultarSituacaoLoteRps : SoapHttpClientProtocol
    {
        /// <summary>
        /// Same message shape as the other services; only the action and element names differ, here
        /// built from ConsultarSituacaoLoteRps.
        /// </summary>
        [SoapDocumentMethod("http://www.e-nfs.com.braction/ACONSULTARSITUACAOLOTERPS.Execute",
            RequestElementName = "ConsultarSituacaoLoteRps.Execute", RequestNamespace = "http://www.e-nfs.com.br",
            ResponseElementName = "ConsultarSituacaoLoteRps.ExecuteResponse", ResponseNamespace = "http://www.e-nfs.com.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Outputxml")]
        public string Execute(string Nfsecabecmsg, string Nfsedadosmsg)
        {
            // A SOAP fault from the service surfaces as a SoapException thrown by Invoke instead
            // of a returned string.
            return (string)Invoke("Execute", new object[] { Nfsecabecmsg, Nfsedadosmsg })[0];
        }
    }
}
