/*
 * Keeps one static DentalShareSettings instance, created by the static constructor, and exposes it
 * through a property that hides the base class's ApplicationSettings.
 */
#region Using Directives


#endregion

namespace RenriNex
{
    public class Config : DentalConfig.ConfigBase
    {
        private static DentalShareSettings _settings = null;

        static Config()
        {
            ApplicationSettings = new DentalShareSettings();
        }

        public new static DentalShareSettings ApplicationSettings
        {
            get { return _settings; }
            set { _settings = value; }
        }
    }
}
