// Stand-in for the host program's DentalConfig.Utils: exception text, file search and wildcard
// match, SHA-256 of a file, starting documents and retrying an action. Only the members RenriNex
// calls; no WPF type.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DentalConfig.Utils
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// The message of the exception and of each inner one, joined by " ---> ".
        /// </summary>
        public static string GetExceptionMessageIncludingInnerExceptions(this Exception ex)
        {
            var text = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (text.Length > 0)
                    text.Append(" ---> ");
                text.Append(e.Message);
            }
            return text.ToString();
        }
    }

    public static class FileUtil
    {
        /// <summary>
        /// Shows a file selected in its folder, or opens a folder, in Windows Explorer. False when
        /// the path does not exist or Explorer could not be started.
        /// </summary>
        public static bool OpenFileInExplorer(string path)
        {
            try
            {
                string args;
                if (File.Exists(path))
                    args = "/select,\"" + path + "\"";
                else if (Directory.Exists(path))
                    args = "\"" + path + "\"";
                else
                    return false;
                Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The files of dir whose names match one of the wildcard specs and, if newerThan is given,
        /// that were written or created after it (a local time is taken as such, any other as UTC).
        /// </summary>
        public static List<string> FindFilesInDirectory(string dir, List<string> filespecs, SearchOption searchOption, DateTime? newerThan)
        {
            if (filespecs == null || filespecs.Count == 0 || string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return new List<string>();
            DateTime? limit = newerThan?.Kind == DateTimeKind.Local ? newerThan.Value.ToUniversalTime() : newerThan;
            return Directory.EnumerateFiles(dir, "*", searchOption)
                .Where(f => IsFilenameMatchesWildcard(f, filespecs))
                .Where(f => limit == null || File.GetLastWriteTimeUtc(f) > limit.Value || File.GetCreationTimeUtc(f) > limit.Value)
                .ToList();
        }

        /// <summary>
        /// Whether the name part of fileName matches one of the specs, where * stands for any run
        /// of characters and ? for one, ignoring case as Windows does.
        /// </summary>
        public static bool IsFilenameMatchesWildcard(string fileName, List<string> filespecs)
        {
            if (fileName == null || filespecs == null)
                return false;
            string name = Path.GetFileName(fileName.Replace('\\', Path.DirectorySeparatorChar));
            return filespecs.Any(spec => !string.IsNullOrEmpty(spec)
                && FileSystemName.MatchesWin32Expression(FileSystemName.TranslateWin32Expression(spec), name, true));
        }

        /// <summary>
        /// SHA-256 of the file's content as lower-case hex (64 characters).
        /// </summary>
        public static string GetSHA256Hash(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Convert.ToHexStringLower(SHA256.HashData(stream));
            }
        }
    }

    public static class ProcessFactory
    {
        /// <summary>
        /// Opens a file, folder or URL with the program the shell has for it; throws Win32Exception
        /// when there is none.
        /// </summary>
        public static Process Start(string fileNameOrUrl)
        {
            return Process.Start(new ProcessStartInfo(fileNameOrUrl) { UseShellExecute = true });
        }
    }

    public static class DelegateHelper
    {
        /// <summary>
        /// Runs the action until it does not throw, at most maxTries times, sleeping sleepMs
        /// between tries. The result holds the number of the try that succeeded, or the last error.
        /// </summary>
        public static OpResult<int> ExecuteActionUntilCompleteOrTriesExceeded(Action action, string id, int maxTries, int sleepMs)
        {
            Exception last = null;
            for (int tryNo = 1; tryNo <= Math.Max(1, maxTries); tryNo++)
            {
                if (tryNo > 1)
                    Thread.Sleep(sleepMs);
                try
                {
                    action();
                    return OpResult.FromSuccess(tryNo);
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }
            return OpResult.FromError<int>(new Exception(string.Format("{0}: failed after {1} tries", id, Math.Max(1, maxTries)), last));
        }
    }
}
