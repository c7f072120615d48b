namespace JcControl
{
    /// <summary>
    /// Settings of the calling product, handed to the update check and the shareware component.
    /// </summary>
    public class JcConfig
    {
        private string _product;
        private string _briefProduct;
        private string _version;
        private string _language;

        public string Product
        {
            get { return _product; }
            set { _product = value; }
        }

        public string BriefProduct
        {
            get { return _briefProduct; }
            set { _briefProduct = value; }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public string Language
        {
            get { return _language; }
            set { _language = value; }
        }
    }
}
