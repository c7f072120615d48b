using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace JcControl.com.dalsafen
{
    /// <summary>
    /// Client proxy of the update service. Url is a setting: the caller points it at the service.
    /// </summary>
    [WebServiceBinding(Name = "JcCheckVersionSoap", Namespace = "http://tempuri.org/")]
    [DesignerCategory("code")]
    public class JcCheckVersion : SoapHttpClientProtocol
    {
        public JcCheckVersion()
        {
            this.Url = "http://localhost/JcCheckVersion.asmx";
        }

        /// <summary>
        /// The latest "version#message#link" of a product in a language.
        /// </summary>
        [SoapDocumentMethod("http://tempuri.org/CheckVersion", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string CheckVersion(string product, string language)
        {
            object[] results = this.Invoke("CheckVersion", new object[] { product, language });
            return (string)results[0];
        }
    }
}
