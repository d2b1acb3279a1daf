/*
 * Callback raised when a login attempt finishes; the exception argument carries any failure.
 */
using System;

namespace RenriNex
{
    public delegate void LoginFinishedHandler(Exception ex);
}
