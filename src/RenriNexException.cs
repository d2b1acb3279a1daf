#region Using Directives

using System;

#endregion

namespace RenriNex
{
    /// <summary>
    /// Root of the connector's exceptions. FileUploadStatusInfoContainer.Create wraps
    /// ListUploadJobs failures in it, keeping the original as inner exception.
    /// </summary>
    public class RenriNexException : Exception
    {
        public RenriNexException()
        { }

        public RenriNexException (string str) : base(str) { }
        
        public RenriNexException(string str, Exception innerException) : base(str, innerException) { }
	
    }

    public class DBDentalShareAuthentificationException : RenriNexException
    {
        public DBDentalShareAuthentificationException()
        { }

        public DBDentalShareAuthentificationException(string str) : base(str) { }

        public DBDentalShareAuthentificationException(string str, Exception innerException) : base(str, innerException) { }
    }

    /// <summary>
    /// Has only a parameterless constructor, so it carries no message and signals its case by type
    /// alone.
    /// </summary>
    public class DBDentalShareInvalidInstallationException : RenriNexException
    {
        public DBDentalShareInvalidInstallationException()
        { }
    }

    public class DBDentalShareWindowsSecurityConfigurationException : DBDentalShareInvalidInstallationException
    {
        public DBDentalShareWindowsSecurityConfigurationException()
        { }
    }
}
