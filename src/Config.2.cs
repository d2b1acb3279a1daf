using log4net;
using log4net.Config;
using RenriNex.Properties;
using DentalConfig;

namespace RenriNex 
{	/// <summary>
	/// Summary description for Config.
	/// </summary>
	public class Config : ConfigBase
	{
		/// <summary>
		/// Backing field for the settings object; the static constructor fills it before first use,
		/// so callers never see null unless they assign null.
		/// </summary>
		private static DentalShareSettings _settings;

		static Config()
		{
			ApplicationSettings = new DentalShareSettings();
		}

		/// <summary>
		/// Hides the base ApplicationSettings with the concrete type; code that reads
		/// ConfigBase.ApplicationSettings goes through the base member, not this one.
		/// </summary>
		public static new DentalShareSettings ApplicationSettings
		{
			get {return _settings;}
			set {_settings = value;}
		}

	}
}
