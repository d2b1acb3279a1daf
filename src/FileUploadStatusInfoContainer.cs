#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

using Alphaleonis.Win32.Filesystem;

using DentalShareConnector;
using DentalShareServiceInterface;

using welnodor;

#endregion


namespace RenriNex
{
    /// <summary>
    /// Keyed by local file path. Each value holds the match against upload jobs for one project and
    /// recipient.
    /// </summary>
    public class FileUploadStatusInfoContainer : Dictionary<string, FileUploadStatusInfo>
    {
        private string _projectId;
        private string _recipient;

        public FileUploadStatusInfoContainer(string projectId, string recipient)
        {
            _projectId = projectId;
            _recipient = recipient;
        }
        public List<FileUploadStatusInfo> GetUploadInfos()
        {
            return Values.ToList();
        }

        /// <summary>
        /// Entries whose matching job was stopped, canceled, aborted or modified have a null status
        /// and do not count here.
        /// </summary>
        public bool HasJobsInProgress
        {
            get
            {
                return Values.Any(uf => uf.status != null);
            }
        }

        /// <summary>
        /// Also true when the container is empty.
        /// </summary>
        public bool AllUploadedOrInProgress
        {
            get
            {
                return !Values.Any(fi => null == fi.status);
            }
        }

        public bool AnySelected
        {
            get
            {
                return Values.Any(i => i.selected);
            }
        }

        /// <summary>
        /// Return all files, which are queued, but not yet uploaded or in progress of upload
        /// </summary>
        public List<string> GetQueued()
        {
            var filesQueued = new List<string>();

            foreach (var update in this)
            {
                var file = update.Key; //The file that needs to be send.
                var updateInfo = update.Value;
                string filename = Path.GetFileName(update.Key);

                // With a job path known, only a job from this exact path counts as a match.
                if (updateInfo.FullPath != null)
                {
                    if (updateInfo.FullPath.Equals(file)) // In case of different files but with the same name, several jobs contain the same name->we have to recognize the duplicate transfers
                    {
                        // Null means no live job and true means finished; only in-progress jobs
                        // (false) are reported as queued.
                        if (updateInfo.status == null)
                            continue;

                        if (updateInfo.status.Value)
                            continue;

                        filesQueued.Add(file);
                        continue;
                    }
                }
                else if (updateInfo.Project.Equals(_projectId) && updateInfo.Filename.Equals(filename))
                {
                    if (updateInfo.status == null)
                        continue;

                    if (updateInfo.status.Value)
                        continue;

                    filesQueued.Add(file);
                    continue;
                }
            }
            return filesQueued;
        }

        /// <summary>
        /// Includes selected files that have no job or an in-progress job. The caller removes the
        /// in-progress ones through GetQueued.
        /// </summary>
        public List<string> GetFilesForUpload(bool reuploadUploaded = false)
        {
            var filesForUpload = new List<string>();

            foreach (var update in this)
            {
                var file = update.Key; //The file that needs to be send.
                var fileInfo = update.Value;
                string filename = Path.GetFileName(update.Key);

                if (fileInfo.FullPath != null)
                {
                    if (fileInfo.selected && fileInfo.FullPath.Equals(file)) // In case of different files but with the same name, several jobs contain the same name->we have to recognize the duplicate transfers
                    {
                        if (!reuploadUploaded && fileInfo.status.GetValueOrDefault(false))
                            continue; // Don't upload file if already uploaded

                        filesForUpload.Add(file);
                    }
                }
                else if (fileInfo.selected && fileInfo.Project.Equals(_projectId) && fileInfo.Filename.Equals(filename))
                {
                    if (!reuploadUploaded && fileInfo.status.GetValueOrDefault(false))
                        continue; // Don't upload file if already uploaded

                    filesForUpload.Add(file);
                }
            }
            return filesForUpload;
        }

        /// <summary>
        /// Fetches the job list once per call. Failures are rethrown as
        /// RenriNexException. Duplicate paths in files2Upload make Add throw.
        /// </summary>
        public static FileUploadStatusInfoContainer Create(DentalShareConnector.DentalShareConn conn, string projectId, IEnumerable<string> files2Upload, string recipient)
        {
            FileUploadStatusInfoContainer newFile2Status = new FileUploadStatusInfoContainer(projectId, recipient);

            JobInfo[] uploadJobs = null;

            try
            {
                uploadJobs = conn.ListUploadJobs();
            }
            catch (Exception e)
            {
                throw new RenriNexException("ListUploadJobs", e);
            }

            //files2Upload is a list of paths that leads a certain file and contains also the upcoming filename
            foreach (string strFile in files2Upload)
            {
                string uploadFileName = Path.GetFileName(strFile);
                FileUploadStatusInfo file2Status = new FileUploadStatusInfo();
                file2Status.Project = projectId;
                file2Status.Filename = uploadFileName;
                file2Status.Recipient = recipient;
                newFile2Status.Add(strFile, file2Status);

                // A job matches only when project, file name and recipient all agree. If several
                // jobs match, the last one in the list wins.
                foreach (JobInfo uploadJob in uploadJobs)
                {
                    if (
                         uploadJob.Project.Equals(projectId)
                        && uploadJob.Filename.Equals(uploadFileName)
                        && uploadJob.Recipient.Equals(recipient)
                        )
                    {
                        file2Status.FullPath = uploadJob.FullPath;
                        file2Status.JobKey = uploadJob.JobKey;

                        // A Modified job counts as not uploaded even when Finished. Status text is
                        // compared exactly, and any unlisted status counts as in progress.
                        if (uploadJob.Modified
                            || uploadJob.Status.Equals("Stopped")
                            || uploadJob.Status.Equals("Canceled")
                            || uploadJob.Status.Equals("Aborted")
                            )
                            file2Status.status = null; //Not uploaded
                        else if (uploadJob.Status.Equals("Finished"))
                            file2Status.status = true; //Uploaded
                        else
                            file2Status.status = false;
                    }
                }
            }

            return newFile2Status;
        }
    }

}
