using System;

namespace RenriNex
{
    /// <summary>
    /// Exception Class provoked by trying to call DentalShareClient function without being correctly connected
    /// </summary>
    public class RenriNexException : Exception
    {

        /// <summary>
        /// Exception constructor
        /// </summary>
        public RenriNexException()
        {
        }

        /// <summary>
        /// Exception constructor with string
        /// </summary>
        /// <param name="str">error text</param>
        public RenriNexException(string str)
            : base(str)
        {
        }

        /// <summary>
        /// Exception constructor with string and exception
        /// </summary>
        /// <param name="str">error text</param>
        /// <param name="innerException">inner exception</param>
        public RenriNexException(string str, Exception innerException)
            : base(str, innerException)
        {
        }
    }
}
