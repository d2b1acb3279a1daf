#region Using Directives

using System.ServiceModel;
using System.Windows.Forms;

using welnodor;
using DentalShareConnector;
using DentalConfig.FileFilters;

using log4net;
#endregion


namespace RenriNex
{
    /// <summary>
    /// Persisted through XML serialization. Public fields such as
    /// DentalShareIgnoreUploadPreselectionState are written like properties, but members marked
    /// XmlIgnore are left out.
    /// </summary>
    [GenerateXmlSerializerInclude]
    public class DentalShareSettings : DentalConfig.ApplicationSettingsProviderBase
    {
        /// <summary>
        /// Stays null until DongleExtendedSerial is assigned and is never written to XML, because
        /// that property is XmlIgnore.
        /// </summary>
        private string _dongle = null;

        public string DefaultUserDomain { get; set; }

        public string DownloadDir { get; set; }

        /// <summary>
        /// This is the dongle value we save in settings but the value which is used is
        /// the one we get from the DentalConfig.Config.ExtendedDongleInfo.SerialString
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string DongleExtendedSerial
        {
            get { return _dongle; }
            set { _dongle = value; }
        }
        public bool DentalShareIgnoreUploadPreselectionState = false;


        /// <summary>
        /// This represents the waiting time until a new upload folder timestamp is generated when uploading projects.
        /// 
        /// Example:
        /// 
        /// User always uploads a project during the same second (e.g. user processes a collection).
        /// If this value is set to 5 seconds a new folder for the next project is only generated when the next project is processed
        /// more than 5 seconds after the current project.
        /// 
        /// </summary>
        public int WaitUntilNewTimeStampIsGenerated = 2;

    }
}
