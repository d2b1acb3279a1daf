/*
 * Event data for a project import that hit a conflict: who imported it, which project, and a
 * callback stored as given for the handler to run.
 */
using System;


namespace RenriNex
{
    public class DentalProjectConflictResolvingRequiredEventArgs : EventArgs
    {
        public readonly string UserName;
        public readonly string Domain;
        public readonly string ProjectName;
        public readonly Action Callback;

        public DentalProjectConflictResolvingRequiredEventArgs (string userName, string domain, string projectName, Action callback)
        {
            UserName = userName;
            Domain = domain;
            ProjectName = projectName;
            Callback = callback;
        }
    }
}
