/*
 * Application exception with the three usual constructors, which Create uses to wrap failures when
 * listing upload jobs.
 */
#region Using Directives

using System;

#endregion

namespace RenriNex
{
    public class RenriNexException : Exception
    {
        public RenriNexException()
        { }

        public RenriNexException (string str) : base(str) { }
        
        public RenriNexException(string str, Exception innerException) : base(str, innerException) { }
	
    }
}
