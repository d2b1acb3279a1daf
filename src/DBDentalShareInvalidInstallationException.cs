/*
 * Exception type with no extra data; its only constructor takes no arguments.
 */
namespace RenriNex
{
	public class DBDentalShareInvalidInstallationException : RenriNexException
	{
		public DBDentalShareInvalidInstallationException() : base()
		{				
		}						
	}
}
