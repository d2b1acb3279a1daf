// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem): the members RenriNex calls, each handing
// on to System.IO, so that they also work where Windows' kernel32 is missing.
using System;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    [Flags]
    public enum MoveOptions
    {
        None = 0,
        ReplaceExisting = 1,
        /// <summary>Moving to another volume copies and deletes; System.IO does that anyway.</summary>
        CopyAllowed = 2
    }

    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static FileStream OpenRead(string path)
        {
            return System.IO.File.OpenRead(path);
        }

        public static FileStream Create(string path)
        {
            return System.IO.File.Create(path);
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(path);
        }

        public static void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            System.IO.File.Copy(sourceFileName, destFileName, overwrite);
        }

        public static void Move(string sourceFileName, string destFileName, MoveOptions moveOptions)
        {
            // Only ReplaceExisting is read. A move without CopyAllowed therefore still crosses
            // volumes here, whereas AlphaFS, like MoveFileEx without that flag, fails.
            System.IO.File.Move(sourceFileName, destFileName, (moveOptions & MoveOptions.ReplaceExisting) != 0);
        }
    }

    public static class Directory
    {
        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static string[] GetFiles(string path, string searchPattern)
        {
            return System.IO.Directory.GetFiles(path, searchPattern);
        }
    }

    public static class Path
    {
        public static string Combine(params string[] paths)
        {
            return System.IO.Path.Combine(paths);
        }

        public static string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        public static string GetExtension(string path)
        {
            return System.IO.Path.GetExtension(path);
        }

        public static bool IsPathRooted(string path)
        {
            return System.IO.Path.IsPathRooted(path);
        }
    }
}
