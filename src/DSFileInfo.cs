/*
 * Builds a record pairing a file's bare name with the SHA-256 hash of its contents, read from an
 * absolute path. The directory part is dropped, so same-named files with equal contents in
 * different folders give equal field values.
 */
using Alphaleonis.Win32.Filesystem;
using DentalConfig.Utils;
using log4net;
using System;
using CommonDir = DentalConfig.CommonDir;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace RenriNex
{
    public class DSFileInfo
    {
        private DSFileInfo ()
        { }

        private DSFileInfo (String fileName, string hash)
        {
            Name = fileName;
            Hash = hash;
        }

        /// <summary>
        /// A relative path is rejected with ArgumentException before any file is read. The hash is
        /// taken from disk once, at creation, so it no longer matches if the file changes later.
        /// </summary>
        public static DSFileInfo Create (String fullFileName)
        {
            if (!Path.IsPathRooted (fullFileName))
            {
                if (_logger.IsDebugEnabled)
                    _logger.DebugFormat ("Path {0} is not rooted", fullFileName);
                throw new ArgumentException ("fullFileName");
            }

            string fileName = Path.GetFileName (fullFileName);
            var hash = FileUtil.GetSHA256Hash (fullFileName);
            return new DSFileInfo (fileName, hash);
        }

        public String Name;
        public string Hash;
        private static ILog _logger = LogManager.GetLogger (typeof (DSFileInfo));
    }
}
