using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows;
using Alphaleonis.Win32.Filesystem;
using RenriNex.Model;
using DentalConfig;
using DentalDB.DataAccess.Model;
using DentalDB.DataAccess.Model.Treatment;
using DentalGUIHelper;
using DentalShareConnector;
using DentalShareServiceInterface;
using log4net;
using System.Windows.Threading;
using RenriNex.View;
using DentalConfig.FileFilters;

namespace RenriNex
{
	public class DentalShareUpload
	{
		public static string ConfigFile;
		private static readonly ILog _logger = LogManager.GetLogger(typeof(DentalShareUpload));

		public static readonly int DentalShareUpload_MajorVersionRequired = 12;

		public static string DID;
		public static IEnumerable<string> files2Upload = null;

		public static IFilterCustomFunctionHandlerFactory ImplantPlanningFileHelper;

		/// <summary>
		/// Returns true when an uploader that cannot be used is running, after warning the user;
		/// false lets the upload go ahead.
		/// </summary>
		public static bool CheckDentalShareUploadVersionIsRunning()
		{
			// can be set in the config file, if turned on
			// desktop thin client button should not be lit
			if (Config.ApplicationSettings.DentalShareSkipUploadVersionCheck)
				return false;

			Process[] pCol = null;

			// new one:
			pCol = Process.GetProcessesByName("DentalShareClient");
			// Any running process with this name is refused outright, whatever its version.
			if (pCol.Length > 0)
			{
				ExoMessageBox.Show(ConfigBase.Translation["DentalShareUploadIncompatibleVersionDetected"], ConfigBase.Translation["Warning"], MessageBoxButton.OK, MessageBoxImage.Information);
				return true;
			}

			pCol = Process.GetProcessesByName("DentalShareUpload");
			if (pCol.Length > 0)
			{
				// Only the first process with this name is checked.
				string processPath = ProcessExecutablePath(pCol[0]);
				if (!String.IsNullOrEmpty(processPath))
				{
					FileVersionInfo vi = null;
					try
					{
						vi = FileVersionInfo.GetVersionInfo(processPath);
					}
					catch
					{
						// An unreadable version counts as compatible rather than blocking the
						// upload.
						return false;
					}

					// Only the major version must match; for example 12.3 passes and 11.9 or 13.0
					// are refused.
					if (vi.FileMajorPart != DentalShareUpload_MajorVersionRequired)
					{
						ExoMessageBox.Show(ConfigBase.Translation["DentalShareUploadIncompatibleVersionDetected"], ConfigBase.Translation["Warning"], MessageBoxButton.OK, MessageBoxImage.Information);
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the executable path of the process, or an empty string when it cannot be found.
		/// </summary>
		private static string ProcessExecutablePath(Process process)
		{
			try
			{
				return process.MainModule.FileName;
			}
			catch
			{
				// MainModule can throw for processes of another bitness or user, so WMI is used as
				// a fallback to look up the path by process id.
				var query = "SELECT ExecutablePath, ProcessID FROM Win32_Process";
				var searcher = new ManagementObjectSearcher(query);

				foreach (ManagementObject item in searcher.Get())
				{
					object id = item["ProcessID"];
					object path = item["ExecutablePath"];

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
        /// Returns false when nothing was queued because of a missing directory, a canceled dialog,
        /// no files or a failed metadata write; true otherwise, including when every file was
        /// filtered out.
        /// </summary>
        public static bool QueueTreatmentForUpload(Treatment treatment, String projectFullPath)
        {
            if (!Directory.Exists(projectFullPath))
                return false;

            // user pressed OK ok file filter window --> get user/pw/files_to_upload from there
            String userFromWorkParams = null;
            if (treatment.WorkParamsInfo is WorkParamsInfoDentalShare)
                userFromWorkParams = ((WorkParamsInfoDentalShare)treatment.WorkParamsInfo).Username;

            UploadWindow fsw;
            UploadInfo res = UploadWindow.ShowFileFilterSelectionDialog(userFromWorkParams,
                treatment.WorkParamsInfo?.Hash, projectFullPath, treatment.GetProjectId(), out fsw);

            // A null result or file list means the user canceled the dialog.
            if (res == null || res.FilesToUpload == null)
                return false;

            files2Upload = res.FilesToUpload;

            if (!files2Upload.Any())
            {
                ExoNotification.Show(ConfigBase.Translation["NoFilesForTransferFound"], true);
                return false;
            }

            //Remove any duplicates, might happen if same files are selected from lithuanian and original dir.
            files2Upload = files2Upload.Distinct().ToList();

            if (_logger.IsDebugEnabled)
                _logger.DebugFormat("Files queued:{0}{1}", Environment.NewLine, string.Join(Environment.NewLine, files2Upload));

            string projectID = treatment.GetProjectOriginalDirectory();
            DentalshareTransferMetadata dstm = DentalshareTransferMetadata.CreateConversation(treatment.ProjectGUID, res.RequestedService);

            var userNameWithDomain = DentalShareHelper.BuildUsernameWithDomain(res.UserName, DentalShareHelper.Instance.Domain);

            // The recipient is used exactly as entered, with no domain added, unlike the sender.
            string receipientNameWithDomain = $"{res.RecipientName}";

            dstm.Sender = userNameWithDomain;
            dstm.Recipient = receipientNameWithDomain;

            _logger.DebugFormat("QueueTreatmentForUpload:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};filesChoosenByUser={4}", projectID, treatment.ProjectGUID, dstm.ThreadGUID, dstm.TransferGUID, string.Join(";", files2Upload));

            var conn = DentalShareHelper.Instance.DentalShareConnector;
            // Matches the chosen files against the service's job list by project, file name and
            // recipient.
            var testUploadFiles = FileUploadStatusInfoContainer.Create(conn, projectID, files2Upload, fsw.SelectedRecipient);

            if (testUploadFiles.HasJobsInProgress)
            {
                _logger.DebugFormat("QueueTreatmentForUpload-UploadedDetected:projectId={0};projectGuid={1}", projectID, treatment.ProjectGUID, dstm.ThreadGUID, dstm.TransferGUID);

                StatusQuery sQuery = new StatusQuery(testUploadFiles) { Owner = Application.Current.MainWindow };
                bool? result = sQuery.ShowDialog();

                // Closing the dialog without a result counts as canceling.
                if (!result.GetValueOrDefault())
                {
                    _logger.DebugFormat("QueueTreatmentForUpload-UploadedDetected-UserCanceled:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3}", projectID, treatment.ProjectGUID, dstm.ThreadGUID, dstm.TransferGUID);
                    return false;
                }

                bool reupload = sQuery.ReuploadUploadedFiles;
                _logger.DebugFormat("QueueTreatmentForUpload-UploadedDetected:projectId={0};projectGuid={1};;threadGuid={2};transferGuid={3};reuploadUploaded={4}", projectID, treatment.ProjectGUID, dstm.ThreadGUID, dstm.TransferGUID, reupload);

                // Only selected entries are kept; entries with a finished job are dropped unless
                // the user asked to reupload them.
                files2Upload = testUploadFiles.GetFilesForUpload(reupload);
                _logger.DebugFormat("QueueTreatmentForUpload:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};filesChoosenByUserAfterUploadedDetected={4}", projectID, treatment.ProjectGUID, dstm.ThreadGUID, dstm.TransferGUID, string.Join(";", files2Upload));
            }

            Dictionary<string, JobInfo> filesUploaded = new Dictionary<string, JobInfo>();

            // If the user deselected everything, nothing is written or queued, yet the method
            // still returns true.
            if (files2Upload.Any())
            {
                // The container is rebuilt for the reduced list so that queued jobs are checked
                // against current service state.
                testUploadFiles = FileUploadStatusInfoContainer.Create(conn, projectID, files2Upload, fsw.SelectedRecipient);
                List<string> removeFiles = testUploadFiles.GetQueued(); ;

                _logger.DebugFormat("QueueTreatmentForUpload-RemoveAsQueued:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};filesChoosenByUserAfterUploadedDetected={4}", projectID, treatment.ProjectGUID, dstm.ThreadGUID, dstm.TransferGUID, string.Join(";", removeFiles));
                // Files whose jobs are still queued or running are left out so that they are not
                // uploaded twice.
                files2Upload = files2Upload.Except(removeFiles).ToList();

                foreach (string strFile in files2Upload)
                {
                    if (_logger.IsDebugEnabled)
                        _logger.DebugFormat("Generating DSFileInfo for {0}", strFile);

                    DSFileInfo fi = DSFileInfo.Create(strFile);
                    dstm.FileList.Add(fi);
                }

                // The metadata file must be written before anything is uploaded, because it is
                // itself the first upload and its path names the .jobInfo file.
                OpResult<string> result1 = dstm.Save(projectFullPath, projectID);
                if (!result1.Success)
                {
                    _logger.ErrorFormat("An error occured while writing transfer metadata file for project {0}. Error: {1}", projectID, result1.GetErrorMessage());
                    return false;
                }

                string jobFileName = result1.Result;

                JobInfo info = null;
                info = conn.UploadFile(res.UserName, DentalShareHelper.Instance.Domain, res.Password, res.RecipientName, jobFileName, projectID);
                _logger.DebugFormat("QueueTreatmentForUpload-UploadFile:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};file={4};uploadId={5};summary={6};state={7};reason={8};queuePosition={9};jobKey={10}", projectID, treatment.ProjectGUID, dstm.ThreadGUID, dstm.TransferGUID, jobFileName, info.UploadID, info.Summary, info.Status, info.Reason, info.QueuePosition, info.JobKey);

                // Keys are full paths, so a duplicate path would throw here; the earlier Distinct
                // prevents that.
                filesUploaded.Add(jobFileName, info);

                foreach (string strFile in files2Upload)
                {
                    info = conn.UploadFile(res.UserName, DentalShareHelper.Instance.Domain, res.Password, res.RecipientName, strFile, projectID);
                    _logger.DebugFormat("QueueTreatmentForUpload-UploadFile:projectId={0};projectGuid={1};threadGuid={2};transferGuid={3};file={4};uploadId={5};summary={6};state={7};reason={8};queuePosition={9};jobKey={10}", projectID, treatment.ProjectGUID, dstm.ThreadGUID, dstm.TransferGUID, strFile, info.UploadID, info.Summary, info.Status, info.Reason, info.QueuePosition, info.JobKey);
                    filesUploaded.Add(strFile, info);
                }

                TransferMetadataJobInfo jobInfo = new TransferMetadataJobInfo();
                jobInfo.ProjectId = dstm.ProjectGUID.GetValueOrDefault();
                jobInfo.ThreadId = dstm.ThreadGUID;

                foreach (KeyValuePair<string, JobInfo> entry in filesUploaded)
                {
                    // Only the file name is stored, so two uploaded files with the same name in
                    // different folders share a file name in the job info.
                    jobInfo.AddFile(System.IO.Path.GetFileName(entry.Key), entry.Value.JobKey);
                }

                // Watching starts before the .jobInfo file is saved; the watcher keeps the object
                // in memory, and the file lets a later RegisterForUploadProgress pick it up again.
                JobUploadProgressWatcher.Instance.Watch(jobInfo);

                jobInfo.Save(jobFileName + ".jobInfo");
                ConversationManager.Instance.AddOrCreateConversation(dstm, projectFullPath, projectID, true);

                ExoNotification.Show(ConfigBase.Translation.StringFormat("FilesHaveBeenQueuedForDentalshareUpload", files2Upload.Count()), ConfigBase.Translation["DentalDB.UI.Main.Treatment.DentalShareUpload"], MessageBoxImage.Information, true);
            }
            return true;
        }

        /// <summary>
        /// True when a selected entry matches the file, by full path when known, otherwise by
        /// parent folder name and file name.
        /// </summary>
        private static bool check(string strFile, List<FileUploadStatusInfo> ts)
        {
            var fileName = System.IO.Path.GetFileName(strFile);
            var dir = System.IO.Path.GetFileName(Path.GetDirectoryName(strFile));

            foreach (var t in ts)
            {
                if (t.FullPath != null)
                {
                    if (t.selected && t.FullPath.Equals(strFile))
                    {
                        return true;
                    }
                }
                else
                {
                    if (t.selected && t.Project.Equals(dir) && t.Filename.Equals(fileName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
	}
}
