/*
 * Event data describing a finished project import: who imported it, the project's name and path,
 * an optional GUID, and its files.
 */
using System;
using System.Collections.Generic;


namespace RenriNex
{
    public class DentalProjectImportedEventArgs : EventArgs
    {
        public readonly string UserName;
        public readonly string Domain;
        public readonly string ProjectName;
        public readonly string ProjectPath;
        /// <summary>
        /// Only the reference is readonly, so later changes to the caller's list show up here.
        /// </summary>
        public readonly List<string> FileList;
        public readonly Guid? ProjectGUID;

        public DentalProjectImportedEventArgs (string userName, string domain, string projectName, string projectPath, Guid? projectGUID, List<string> fileList)
        {
            UserName = userName;
            Domain = domain;
            ProjectName = projectName;
            ProjectPath = projectPath;
            ProjectGUID = projectGUID;
            FileList = fileList;
        }
    }
}
