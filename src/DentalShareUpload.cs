/*
 * Checks for conflicting upload processes and queues a treatment's project files for transfer
 * through the connector. CheckDentalShareUploadVersionIsRunning gets its process list from
 * GetIncompatibleDentalShareUploadProcesses. That method uses ProcessExecutablePath, which falls
 * back to a WMI query when the module path can't be read. Depending on settings, the check then
 * warns the user or kills those processes. QueueTreatmentForUpload takes the user's choice from
 * the upload dialog and filters it against existing upload jobs through
 * FileUploadStatusInfoContainer. It writes a transfer metadata file, queues that file first and
 * then each data file, and passes the job keys to the progress watcher and the conversation
 * manager. The static files2Upload field holds the working file list between these steps.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

using Alphaleonis.Win32.Filesystem;

using RenriNex.Model;
using RenriNex.View;

using DentalConfig;
using DentalConfig.FileFilters;
using DentalGUIHelper;

using DentalDB.DataAccess.Model;
using DentalDB.DataAccess.Model.Treatment;

using DentalShareConnector;
using DentalShareServiceInterface;

using System.Threading;

#endregion


namespace RenriNex
{
    public class DentalShareUpload
    {
        static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(DentalShareUpload));

        /// <summary>
        /// Any DentalShareUpload executable whose file major version differs from this value counts
        /// as incompatible, so a version 14 or 16 binary is reported.
        /// </summary>
        public static readonly int DentalShareUpload_MajorVersionRequired = 15;
        public static string ConfigFile;
        public static string DID;
        public static IFilterCustomFunctionHandlerFactory ImplantPlanningFileHelper;

        /// <summary>
        /// Checks if an incompatible DentalShareUpload or DentalShareClient process is running
        /// </summary>
        /// <returns>True: An incompatible process is running or could not be ended</returns>
        public static bool CheckDentalShareUploadVersionIsRunning()
        {
            // The skip setting returns before any process is inspected or killed, so the caller
            // treats the situation as compatible.
            if (Config.ApplicationSettings.DentalShareSkipUploadVersionCheck) return false;

            var incompatibleProcesses = GetIncompatibleDentalShareUploadProcesses();
            if (!incompatibleProcesses.Any()) return false;

            // When killing is not allowed, the user is only warned and true is returned, and the
            // processes keep running.
            if (false == Config.ApplicationSettings.DentalShareKillIncompatibleDentalShareUploadVersions)
            {
                ExoMessageBox.Show(Config.Translation["DentalShareUploadIncompatibleVersionDetected"], Config.Translation["Warning"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return true;
            }

            // One token source bounds both the per-process waits and WaitAll, so the whole kill
            // phase is limited to the configured number of seconds in total, not per process.
            var killCancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Config.ApplicationSettings.DentalShareKillWaitForExitTime));
            bool incompatibleProcessRemains = false;
            var waitForExitTask = new List<Task>();
            foreach (var ic in incompatibleProcesses)
                try
                {
                    // Kill(true) also ends the process's child processes. Any exception here marks
                    // the result as still blocking, and the loop moves on to the remaining
                    // processes.
                    ic.Kill(true);
                    waitForExitTask.Add(ic.WaitForExitAsync(killCancellationToken.Token));
                }
                catch
                {
                    incompatibleProcessRemains = true;
                }
            try
            {
                // If the timeout elapses or any wait task ends cancelled, WaitAll throws. The user
                // is then warned and true is returned, even if some processes did exit.
                Task.WaitAll(waitForExitTask.ToArray(), killCancellationToken.Token);
            }
            catch
            {
                ExoMessageBox.Show(Config.Translation["DentalShareUploadIncompatibleVersionDetected"], Config.Translation["Warning"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                incompatibleProcessRemains = true;
            }
            return incompatibleProcessRemains;
        }

        /// <summary>
        /// Finds all running Dental share upload processes with an incompatible version.
        /// </summary>
        public static List<Process> GetIncompatibleDentalShareUploadProcesses()
        {
            // A DentalShareUpload process is version-checked only when its executable path points
            // to an existing file. When ProcessExecutablePath returns an empty string, the process
            // is dropped rather than reported. Every DentalShareClient process is appended
            // regardless of its version.
            return Process.GetProcessesByName("DentalShareUpload")
                .Select(x => (Process: x, FileName: ProcessExecutablePath(x)))
                .Where(x => Alphaleonis.Win32.Filesystem.File.Exists(x.FileName))
                .Select(tup => (Process: tup.Process, Version: FileVersionInfo.GetVersionInfo(tup.FileName)))
                .Where(tup => tup.Version.FileMajorPart != DentalShareUpload_MajorVersionRequired)
                .Select(tup => tup.Process)
                .Concat(Process.GetProcessesByName("DentalShareClient"))
                .ToList();
        }

        /// <summary>
        /// Reading MainModule can throw, for example when access is denied. The fallback scans
        /// every Win32_Process row through WMI and matches the row by process ID, comparing both
        /// IDs as strings. An empty string is returned when neither approach yields a path.
        /// </summary>
        static string ProcessExecutablePath(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch
            {
                var query = $"SELECT ExecutablePath, ProcessID FROM Win32_Process";
                using var searcher = new ManagementObjectSearcher(query);
                using var processes = searcher.Get();

                foreach (var item in processes)
                {
                    // Navigate the management object collection
                    var id = item["ProcessID"];
                    var path = item["ExecutablePath"];

                    // WMI can return a null ExecutablePath for some processes, so those rows are
                    // skipped before the ID comparison.
                    if (path != null)
                    {
                        if (id.ToString() == process.Id.ToString())
                        {
                            return path.ToString();
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns false when the project directory is missing, the dialog is cancelled, no files
        /// are chosen, the user declines in the status dialog, or the metadata file can't be saved.
        /// Returns true both after queuing and when every remaining file is already being uploaded.
        /// Exceptions from the connector calls propagate to the caller.
        /// </summary>
        public static bool QueueTreatmentForUpload(Treatment treatment, string projectFullPath)
        {
            if (false == Directory.Exists(projectFullPath)) return false;

            UploadWindow uploadWindow;
            string user = null;
            // A username is prefilled only when the work parameters are the DentalShare kind;
            // otherwise the dialog receives null.
            if (treatment.WorkParamsInfo is WorkParamsInfoDentalShare dsInfo)
                user = dsInfo.Username;

            UploadInfo upload = UploadWindow.ShowFileFilterSelectionDialog(user, treatment.WorkParamsInfo?.Hash, projectFullPath, treatment.GetProjectId(), out uploadWindow);
            // Check if upload dialog was canceled
            if (null == upload || null == upload.FilesToUpload) return false;

            // The list is stored in the shared static field, which every later step in this method
            // reassigns.
            files2Upload = upload.FilesToUpload;

            if (false == files2Upload.Any())
            {
                ExoNotification.Show(Config.Translation["NoFilesForTransferFound"], true);
                return false;
            }

            // Duplicates are removed before any status container is built, because the container
            // uses each path as a dictionary key.
            files2Upload = files2Upload.Distinct().ToList();

            if (_logger.IsDebugEnabled)
                _logger.DebugFormat("Files queued:{0}{1}", Environment.NewLine, string.Join(Environment.NewLine, files2Upload));

            var project = treatment.GetProjectOriginalDirectory();

            // A conversation is tied to one sender and one recipient
            // The username must have a domain prefix
            DentalshareTransferMetadata metaData = DentalshareTransferMetadata.CreateConversation(treatment.ProjectGUID, upload.RequestedService);

            // The sender gets the helper's domain prefix, while the recipient name is used exactly
            // as entered in the dialog.
            string senderUsername = DentalShareHelper.BuildUsernameWithDomain(upload.UserName, DentalShareHelper.Instance.Domain);
            string recipient = $"{upload.RecipientName}";

            metaData.Sender = senderUsername;
            metaData.Recipient = recipient;
            _logger.DebugFormat("QueueTreatmentForUpload:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};filesChoosenByUser={4}", project, treatment.ProjectGUID, metaData.ThreadGUID, metaData.TransferGUID, string.Join(";", files2Upload));
            var conn = DentalShareHelper.Instance.DentalShareConnector;
            // This first container checks the selection against the server's job list for the
            // chosen recipient, so it can detect files that are already finished or still
            // uploading.
            var fileInfo = FileUploadStatusInfoContainer.Create(conn, project, files2Upload, uploadWindow.SelectedRecipient);

            // This is true when any file matched a job that is not stopped, cancelled, aborted or
            // modified, meaning the job is either finished or still running.
            if (fileInfo.HasJobsInProgress)
            {
                _logger.DebugFormat("QueueTreatmentForUpload-UploadedDetected:projectId={0};projectGuid={1}", project, treatment.ProjectGUID, metaData.ThreadGUID, metaData.TransferGUID);
                StatusQuery w = new StatusQuery(fileInfo)
                {
                    Owner = System.Windows.Application.Current.MainWindow,
                };
                // GetValueOrDefault turns a null or false dialog result into false, which ends the
                // queueing.
                if (false == w.ShowDialog().GetValueOrDefault())
                {
                    _logger.DebugFormat("QueueTreatmentForUpload-UploadedDetected-UserCanceled:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3}", project, treatment.ProjectGUID, metaData.ThreadGUID, metaData.TransferGUID);
                    return false;
                }
                bool reuploadUploadedFiles = w.ReuploadUploadedFiles;

                _logger.DebugFormat("QueueTreatmentForUpload-UploadedDetected:projectId={0};projectGuid={1};;threadGuid={2};transferGuid={3};reuploadUploaded={4}", project, treatment.ProjectGUID, metaData.ThreadGUID, metaData.TransferGUID, reuploadUploadedFiles);
                // Keeps only the files still selected in the dialog and drops finished ones unless
                // re-upload was chosen. Files still uploading (status false) stay in the list here
                // and are removed by the queued check below.
                files2Upload = fileInfo.GetFilesForUpload(reuploadUploadedFiles);

                _logger.DebugFormat("QueueTreatmentForUpload:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};filesChoosenByUserAfterUploadedDetected={4}", project, treatment.ProjectGUID, metaData.ThreadGUID, metaData.TransferGUID, string.Join(";", files2Upload));
            }

            Dictionary<string, JobInfo> fileJobMapping = new Dictionary<string, JobInfo>();

            if (files2Upload.Any())
            {
                // The container is rebuilt from the narrowed list so that GetQueued sees current
                // job states. This also runs when nothing in progress was detected above.
                fileInfo = FileUploadStatusInfoContainer.Create(conn, project, files2Upload, uploadWindow.SelectedRecipient);
                var alreadyQueued = fileInfo.GetQueued();
                _logger.DebugFormat("QueueTreatmentForUpload-RemoveAsQueued:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};filesChoosenByUserAfterUploadedDetected={4}", project, treatment.ProjectGUID, metaData.ThreadGUID, metaData.TransferGUID, string.Join(";", alreadyQueued));
                // Example: a.stl is finished, b.stl is uploading, c.stl has no job, and re-upload
                // was chosen. The list is then a.stl, b.stl, c.stl, and this step removes b.stl,
                // leaving a.stl and c.stl.
                files2Upload = files2Upload.Except(alreadyQueued).ToList();
                // Every file is still being uploaded, so nothing new is queued.
                if (!files2Upload.Any())
                    return true;


                foreach (var f in files2Upload)
                {
                    if (_logger.IsDebugEnabled)
                        _logger.DebugFormat("Generating DSFileInfo for {0}", f);
                    // Each remaining file gets a DSFileInfo entry before the metadata is saved, so
                    // the metadata file lists exactly the files queued below.
                    DSFileInfo dSFileInfo = DSFileInfo.Create(f);
                    metaData.FileList.Add(dSFileInfo);
                }
                // On failure nothing has been handed to the connector yet, so returning false
                // queues nothing.
                var resultSave = metaData.Save(projectFullPath, project);
                if (false == resultSave.Success)
                {
                    _logger.ErrorFormat("An error occured while writing transfer metadata file for project {0}. Error: {1}", project, resultSave.GetErrorMessage());
                    return false;
                }

                // Result holds the path of the written metadata file. That file is uploaded first,
                // and its path is the base name of the job-info file.
                string metaFile = resultSave.Result;

                JobInfo uploadJobInfo = null;

                // upload the transfer metadata file
                uploadJobInfo = conn.UploadFile(upload.UserName, DentalShareHelper.Instance.Domain, upload.Password, upload.RecipientName, metaFile, project);
                _logger.DebugFormat("QueueTreatmentForUpload-UploadFile:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};file={4};uploadId={5};summary={6};state={7};reason={8};queuePosition={9};jobKey={10}", project, treatment.ProjectGUID, metaData.ThreadGUID, metaData.TransferGUID, metaFile, uploadJobInfo.UploadID, uploadJobInfo.Summary, uploadJobInfo.Status, uploadJobInfo.Reason, uploadJobInfo.QueuePosition, uploadJobInfo.JobKey);
                // The metadata file goes into the mapping first, so it is registered with the
                // watcher together with the data files.
                fileJobMapping.Add(metaFile, uploadJobInfo);


                // add filter related files
                foreach (var f in files2Upload)
                {
                    // Each file becomes its own upload job with the same credentials, recipient
                    // and project. The JobKey of the returned JobInfo links the file to its
                    // progress later.
                    uploadJobInfo = conn.UploadFile(upload.UserName, DentalShareHelper.Instance.Domain, upload.Password, upload.RecipientName, f, project);
                    _logger.DebugFormat("QueueTreatmentForUpload-UploadFile:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};file={4};uploadId={5};summary={6};state={7};reason={8};queuePosition={9};jobKey={10}", project, treatment.ProjectGUID, metaData.ThreadGUID, metaData.TransferGUID, f, uploadJobInfo.UploadID, uploadJobInfo.Summary, uploadJobInfo.Status, uploadJobInfo.Reason, uploadJobInfo.QueuePosition, uploadJobInfo.JobKey);
                    fileJobMapping.Add(f, uploadJobInfo);
                }

                // The record maps each file name, without its directory, to its job key under the
                // project and thread IDs. A missing ProjectGUID becomes the default value of its
                // type.
                var md = new TransferMetadataJobInfo();
                md.ProjectId = metaData.ProjectGUID.GetValueOrDefault();
                md.ThreadId = metaData.ThreadGUID;
                foreach (var mt in fileJobMapping)
                    md.AddFile(Path.GetFileName(mt.Key), mt.Value.JobKey);
                // Watching starts before the record is written next to the metadata file with a
                // .jobInfo suffix, so transfer.xml becomes transfer.xml.jobInfo.
                JobUploadProgressWatcher.Instance.Watch(md);
                md.Save(metaFile + ".jobInfo");
                ConversationManager.Instance.AddOrCreateConversation(metaData, projectFullPath, project, true);
                // The count shown covers the data files only and does not include the metadata
                // file.
                DentalGUIHelper.ExoNotification.Show(
                       Config.Translation.StringFormat("FilesHaveBeenQueuedForDentalshareUpload", files2Upload.Count())
                       , Config.Translation["DentalDB.UI.Main.Treatment.DentalShareUpload"], System.Windows.MessageBoxImage.Information, true);
            }

            return true;
        }

        /// <summary>
        /// Static and starting as null, this field is reassigned at each step of
        /// QueueTreatmentForUpload and keeps the last list that method produced.
        /// </summary>
        public static IEnumerable<string> files2Upload = null;

        /// <summary>
        /// Only selected entries count. An entry without a FullPath matches on project and file
        /// name, with the project taken from the parent folder, so C:\p\P1\a.stl gives P1 and
        /// a.stl. An entry with a FullPath must match the whole path exactly.
        /// </summary>
        private static bool IsSelectedForUpload(string strFile, List<FileUploadStatusInfo> statusInfos)
        {
            string filename = Path.GetFileName(strFile);
            string project = Path.GetFileName(Path.GetDirectoryName(strFile));

            foreach (FileUploadStatusInfo fi in statusInfos)
            {
                if (null == fi.FullPath)
                {
                    if (
                        fi.selected
                        && fi.Project.Equals(project)
                        && fi.Filename.Equals(filename)
                        )
                        return true;
                }
                else
                {
                    if (fi.selected && fi.FullPath.Equals(strFile))
                        return true;
                }
            }
            return false;
        }
    }
}
