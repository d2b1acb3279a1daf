using System;

namespace RenriNex
{
    /// <summary>
    /// Exception class provoked by trying to call DentalShareClient function who need authentication without being authentified
    /// </summary>
    public class DBDentalShareAuthentificationException : RenriNexException
    {
        /// <summary>
        /// Exception constructor
        /// </summary>
        public DBDentalShareAuthentificationException()
        {
        }

        /// <summary>
        /// Exception constructor with string
        /// </summary>
        /// <param name="str">Message of the exception</param>
        public DBDentalShareAuthentificationException(string str)
            : base(str)
        {
        }

        /// <summary>
        /// Exception constructor with string and exception
        /// </summary>
        /// <param name="str">error text</param>
        /// <param name="innerException">inner exception</param>
        public DBDentalShareAuthentificationException(string str, Exception innerException)
            : base(str, innerException)
        {
        }
    }
}
