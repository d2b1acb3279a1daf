/*
 * Persists, as XML, the per-job list of files that belong to one project thread upload, with each
 * file's upload id and optional directory hint. Load and Save require rooted paths and throw on
 * null, and Save replaces any existing file. Entries is created lazily by AddFile, so a loaded or
 * new instance may have null Entries. FindByFileName and GetAbsoluteFileName then resolve entries
 * back to files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace RenriNex.Model
{
    public class TransferMetadataJobInfo
    {
        public const string Ext = ".jobInfo";
        
        public Guid ProjectId { get; set; }

        public Guid ThreadId { get; set; }

        public List<TransferMetadataJobInfoEntry> Entries { get; set; }

        /// <summary>
        /// Makes a single read attempt, with no retry; I/O and XML errors propagate to the caller.
        /// </summary>
        public static TransferMetadataJobInfo Load(string fullFileName)
        {
            if (fullFileName == null)
            {
                throw new ArgumentNullException();
            }

            if (Alphaleonis.Win32.Filesystem.Path.IsPathRooted(fullFileName) == false)
            {
                throw new ArgumentException("fullFileName must be rooted");
            }

            var serializer = new XmlSerializer(typeof (TransferMetadataJobInfo));
            using (var fileStream = Alphaleonis.Win32.Filesystem.File.OpenRead(fullFileName))
            {
                return (TransferMetadataJobInfo) serializer.Deserialize(fileStream);
            }
        }

        public void Save(string fullFileName)
        {
            if (fullFileName == null)
            {
                throw new ArgumentNullException();
            }

            if (Alphaleonis.Win32.Filesystem.Path.IsPathRooted(fullFileName) == false)
            {
                throw new ArgumentException("fullFileName must be rooted");
            }

            var serializer = new XmlSerializer(typeof (TransferMetadataJobInfo));
            using (var fileStream = Alphaleonis.Win32.Filesystem.File.Create(fullFileName))
            {
                serializer.Serialize(fileStream, this);
            }

        }

        /// <summary>
        /// Searches for entries by file where FileName is equal to 'fileName'.
        /// The search is case INSENSITIVE.
        /// Returns null if not found
        /// </summary>
        /// <param name="fileName">The name of the file (without path information) under with FileMetaData is referenced. WARNING: This name is "cleared" by an UploadJob worker and will not be matched.
        /// Be sure to supply the original name instead.</param>
        /// <returns>
        /// The entry (containing FileMetaData).
        /// null if not found.
        /// </returns>
        public TransferMetadataJobInfoEntry FindByFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || this.Entries == null)
            {
                return null;
            }
            return this.Entries.FirstOrDefault(e => string.Equals(e.FileName, fileName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Appends without checking for duplicates, so FindByFileName returns the first of several
        /// entries with the same name.
        /// </summary>
        public TransferMetadataJobInfoEntry AddFile(string fileName, string pathHint, string uploadFileId)
        {
            var fileMetaDataEntry = new TransferMetadataJobInfoEntry();

            fileMetaDataEntry.FileName = fileName;
            fileMetaDataEntry.UploadFileId = uploadFileId;
            fileMetaDataEntry.PathHint = pathHint;
            if (this.Entries == null)
            {
                this.Entries = new List<TransferMetadataJobInfoEntry>();
            }
            this.Entries.Add(fileMetaDataEntry);

            return  fileMetaDataEntry;
        }

        /// <summary>
        /// Adds an entry with no path hint, so its location comes from the fallback directory.
        /// </summary>
        public TransferMetadataJobInfoEntry AddFile(string fileName, string uploadFileId)
        {
            return AddFile(fileName, null, uploadFileId);
        }
    }

    public class TransferMetadataJobInfoEntry
    {
        public string FileName { get; set; }

        public string PathHint { get; set; }

        /// <summary>
        /// Keeps PathHint out of the XML when it is null or empty.
        /// </summary>
        [XmlIgnore]
        public bool PathHintSpecified { get { return (string.IsNullOrEmpty(this.PathHint) == false); } }

        public string UploadFileId { get; set; }

        /// <summary>
        /// Uses PathHint as the directory when it is set, otherwise fallbackDir. For example, no
        /// hint, fallback 'C:\in' and FileName 'a.stl' give 'C:\in\a.stl'.
        /// </summary>
        public string GetAbsoluteFileName(string fallbackDir)
        {
            return Alphaleonis.Win32.Filesystem.Path.Combine(new[] {this.PathHintSpecified ? this.PathHint : fallbackDir, this.FileName});
        }
    }
}
