/*
 * Event data holding the error text of a failed project import.
 */
using System;


namespace RenriNex
{
    public class DentalProjectImportFailedEventArgs : EventArgs
    {
        public readonly string Error;
        public DentalProjectImportFailedEventArgs (string error)
        {
            Error = error;
        }
    }
}
