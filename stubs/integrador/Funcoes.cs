// Stand-in for the integrator's Funcoes library (which cannot be had): the one member that
// plugin_imperatriz calls.
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        // The text of the setting campo for the company whose CNPJ is cnpj, read from the same
        // integrador_nfse.xml in the working folder that CarregaParamNumeroNotaPrefeitura reads
        // (each company entry holds its CNPJ first); "" when there is none.
        public static string BuscaComplementosConfigurador(string cnpj, string campo)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("integrador_nfse.xml");
            foreach (XmlNode empresa in doc.DocumentElement.ChildNodes)
                if (empresa.FirstChild != null && empresa.FirstChild.InnerText == cnpj)
                    foreach (XmlNode campoEmpresa in empresa.ChildNodes)
                        if (campoEmpresa.LocalName == campo)
                            return campoEmpresa.InnerText;
            return "";
        }
    }
}
