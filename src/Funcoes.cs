using System;
using System.IO;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// The complement named nome of the provider with this CNPJ, from configurador.xml in the
        /// program's folder; "" where there is none.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configurador.xml"));

            foreach (XmlElement prestador in doc.GetElementsByTagName("Prestador"))
            {
                if (prestador.GetAttribute("Cnpj") != cnpj) continue;
                foreach (XmlElement complemento in prestador.GetElementsByTagName("Complemento"))
                {
                    if (complemento.GetAttribute("Nome") == nome)
                        return complemento.GetAttribute("Valor");
                }
            }
            return "";
        }

        /// <summary>
        /// The NFS-e number as the host sees it: where the provider's complement NumeroNfse15 is
        /// "sim", the current year followed by the number padded to 11 digits; otherwise unchanged.
        /// </summary>
        public static string VerificaNumeroNfseParam(string cnpj, string numero)
        {
            if (BuscaComplementosConfigurador(cnpj, "NumeroNfse15").Trim().ToLower() == "sim")
                return DateTime.Now.Year + numero.PadLeft(11, '0');
            return numero;
        }
    }
}
