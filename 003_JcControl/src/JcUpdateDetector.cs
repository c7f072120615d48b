/*
 * Checks in the background whether a newer release of the configured product exists and, if so,
 * offers to open a download link. Start launches a BackgroundWorker whose DoWork handler waits
 * Delay seconds, asks the version-check service using the product and language from Config, and
 * compares the returned version with Config.Version. Config must be set before Start, because the
 * worker reads it after the wait. Url replaces the service address only when it is non-empty. Any
 * exception during the check is swallowed, so a failed lookup shows nothing to the user.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;

namespace JcControl
{
	/// <summary>
	/// Zusammenfassung für JcUpdateDetector.
	/// </summary>
	public class JcUpdateDetector : System.ComponentModel.Component
	{
        /// <summary>
        /// Seconds to wait before checking; bw_DoWork multiplies it by 1000, so 5 gives a 5000 ms
        /// sleep.
        /// </summary>
        private int _delay = 5;
        private JcConfig _config;
        private string _url;

        public JcConfig Config
        {
            get
            {
                return _config;
            }
            set
            {
                _config = value;
            }
        }

        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
            }
        }
        [DefaultValue(5)]
        public int Delay
        {
            get
            {
                return _delay;
            }
            set
            {
                _delay = value; 
            }
        }

		private System.ComponentModel.IContainer components;

		public JcUpdateDetector()
		{
			// Erforderlich für die Designerunterstützung
			InitializeComponent();
		}

		public JcUpdateDetector(System.ComponentModel.IContainer container)
		{
			// Erforderlich für die Windows.Forms-Klassenstruktur
			container.Add(this);
			InitializeComponent();
		}
        public void Start()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            // The worker is not kept in a field and has no completion handler, so all handling of
            // the result happens inside bw_DoWork.
            bw.RunWorkerAsync();
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            Thread.Sleep(this.Delay * 1000);

            try
            {
                com.dalsafen.JcCheckVersion service = new com.dalsafen.JcCheckVersion();

                if (!String.IsNullOrEmpty(this.Url))
                {
                    service.Url = this.Url;
                }

                string result = service.CheckVersion(this.Config.BriefProduct, this.Config.Language);
                // The reply is read as three '#'-separated fields: version, message, link. A reply
                // with fewer than three fields throws IndexOutOfRangeException, which the catch
                // below absorbs.
                string[] parts = result.Split('#');
                string version = parts[0];
                string message = parts[1];
                string link = parts[2];

                // Compared as System.Version, so "1.10" counts as newer than "1.9", unlike a
                // string comparison; a malformed version string throws and ends the check
                // silently.
                if (new Version(version) > new Version(this.Config.Version))
                {
                    if (MessageBox.Show(String.Format(JcLang.GetString("FormUpdateDetectorMessage"), version), JcLang.GetString("FormUpdateDetectorCaption"), MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        Uri linkUri;
                        // The link is opened only if it is an absolute http or https URI, and only
                        // after the user has confirmed with OK.
                        if (Uri.TryCreate(link, UriKind.Absolute, out linkUri)
                            && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(linkUri.AbsoluteUri);
                        }
                    }
                }

            }
            catch
            {
                return;
            }
        }

        #region Vom Komponenten-Designer generierter Code
		/// <summary> 
		/// Erforderliche Methode für die Designerunterstützung -
		/// der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion

		/// <summary> 
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Contained components are released only on explicit disposal, not when called from a
			// finalizer.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
	}
}
