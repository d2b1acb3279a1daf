/*
 * Subtype of the invalid-installation exception, so handlers for that base type also catch it.
 */
namespace RenriNex
{
	public class DBDentalShareWindowsSecurityConfigurationException : DBDentalShareInvalidInstallationException
	{
		public DBDentalShareWindowsSecurityConfigurationException() : base()
		{				
		}						
	}
}
