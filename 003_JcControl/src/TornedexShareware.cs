/*
 * Wraps a native update-detection library in a designer component: callers set the product and
 * config properties, then call the methods, which pass those values to the native exports. Init
 * runs activation on a background thread. DetectUpdate and GetAdsUrl run on the calling thread.
 * ProductId must be set before Init, and Config before DetectUpdate.
 */
namespace JcControl
{
	using System;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using System.Threading;

	public class TornedexShareware : System.ComponentModel.Component
	{
		#region DLL*************
		
		[DllImport ("UpdateDetector.dll")]
		public static extern void SetCompanyID(CompanyId iCompanyID);
		
		/// <summary>
		/// EntryPoint binds the managed name DetectUpdate to the native export
		/// DetectUpdateThreadProc2; the parameterless instance DetectUpdate below is an overload
		/// that calls this one.
		/// </summary>
		[DllImport ("UpdateDetector.dll", EntryPoint = "DetectUpdateThreadProc2")]
		public static extern long DetectUpdate(string strProductID, string strSoftwareName, string strSoftwareVersion, string strDownloadURL, int iVersionType);
		
		[DllImport ("UpdateDetector.dll")]
		public static extern int FreewareUserActivate(int iProductID, int iVersionType);
		
		[DllImport ("UpdateDetector.dll")]
		public static extern string GetAdvertisementURL(string AdsCode);

		#endregion

		#region private members
		
		private System.ComponentModel.IContainer components;
		
		/// <summary>
		/// Used by Init and DetectUpdate unless VersionType is assigned first; it is sent to the
		/// native side as its integer value.
		/// </summary>
		private JalbevoVersionType _versionType = JalbevoVersionType.TrialFromWelvarel;
		private JcConfig _config;
		private string _productId;
		private string _updateUrl;
		private string _companyName;
		private string _donateUrl;
		private string _adsCode;
		private Thread _tInit;

		#endregion

		#region constructors
		
		public TornedexShareware()
		{
			InitializeComponent();
		}

		public TornedexShareware(IContainer container)
		{
			container.Add(this);

			InitializeComponent();
		}

		#endregion

		#region overrides
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		#endregion

		#region Component Designer generated code
		
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		
		#endregion


		#region public members
		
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

		public string ProductId
		{
			get
			{
				return _productId;
			}
			set
			{
				_productId = value;
			}
		}

		public string UpdateUrl
		{
			get
			{
				return _updateUrl;
			}
			set
			{
				_updateUrl = value;
			}
		}

		public JalbevoVersionType VersionType
		{
			get
			{
				return _versionType;
			}
			set
			{
				_versionType = value;
			}
		}

		public string CompanyName
		{
			get
			{
				return _companyName;
			}
			set
			{
				_companyName = value;
			}
		}

		public string DonateUrl
		{
			get
			{
				return _donateUrl;
			}
			set
			{
				_donateUrl = value;
			}
		}

		public string AdsCode
		{
			get
			{
				return _adsCode;
			}
			set
			{
				_adsCode = value;
			}
		}

		#endregion

		#region public methods
		
		public void Init()
		{
			// Init returns at once without joining, so activation may still be running when the
			// caller moves on.
			_tInit = new Thread(new ThreadStart(DoInit));
			_tInit.Start();
		}

		private void DoInit()
		{
			SetCompanyID(CompanyId.Tornedex);

			// int.Parse throws on this worker thread if ProductId is null or not numeric.
			int nRet = FreewareUserActivate(int.Parse(_productId), (int) _versionType);
			JcUtility.Log(string.Format("FreewareUserActivate: {0}", nRet));
		}

		public void DetectUpdate()
		{
			// Reads Product and Version from _config, so Config must be assigned beforehand.
			DetectUpdate(_productId, _config.Product, _config.Version, _updateUrl, (int) _versionType);
		}

		public string GetAdsUrl()
		{
			return GetAdvertisementURL(_adsCode);
		}

		#endregion
	}
}
