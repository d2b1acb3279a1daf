using System.Windows.Forms;
using DentalConfig;
using System.Xml.Serialization;

namespace RenriNex
{
	/// <summary>
	/// Summary description for DentalShareSettings.
	/// </summary>
	[welnodor.GenerateXmlSerializerInclude()]
	public class DentalShareSettings : ApplicationSettingsProviderBase
	{
		public bool DentalShareIgnoreUploadPreselectionState = false;

		public string DefaultUserDomain { get; set; }
		public string DownloadDir { get; set; }

		private string _dongle = null;
		/// <summary>
		/// Kept out of the serialized settings file, so it is never written to or read from XML.
		/// </summary>
		[XmlIgnore]
		public string DongleExtendedSerial 
		{ 
			get { return _dongle; }
			set { _dongle = value; }
		}

		/// <summary>
		/// Plain public field, so XmlSerializer still reads and writes it; defaults to 2 when
		/// absent from the file.
		/// </summary>
		public int WaitUntilNewTimeStampIsGenerated = 2;

		public DentalShareSettings()
		{
		}
	}
}
