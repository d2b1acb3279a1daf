using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Alphaleonis.Win32.Filesystem;
using RenriNex.Model;
using DentalShareConnector;
using DentalShareServiceInterface;
using log4net;
using DentalShareServiceInterface.Events;

namespace RenriNex
{
    /// <summary>
    /// Process-wide singleton that maps upload job keys to transfer threads and raises one event
    /// per thread when its status is settled.
    /// </summary>
    internal class JobUploadProgressWatcher
    {
        private static JobUploadProgressWatcher _instance;

        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(JobUploadProgressWatcher));

        private Dictionary<Guid, TransferMetadataJobInfo> _threadGuid2JobInfo = new Dictionary<Guid, TransferMetadataJobInfo>();
        private Dictionary<string, Guid> _uploadFileIdToThreadGuid = new Dictionary<string, Guid>();
        private MultiValueDictionary<string, string> _projectDirToFileID = new MultiValueDictionary<string, string>();

        private static object _singleTonLockObject = new object();
        /// <summary>
        /// Lowercased so that matching with ToLowerInvariant does not depend on the case the
        /// service uses.
        /// </summary>
        private static readonly List<string> UploadFailedStati = new List<string>()
                                                                 {"Stopped", "Aborted", "Blocked", "Canceled", "Unknown"}.Select(i => i.ToLowerInvariant()).ToList();
 
        public static JobUploadProgressWatcher Instance
        {
            get
            {
                if(_instance == null)
                {
                    lock(_singleTonLockObject) //thread safety
                    {
                        if(_instance == null)
                        {
                            _instance = new JobUploadProgressWatcher();
                        }
                    }
                }

                return _instance;
            }
        }

       
        public event JobInitialUploadCompletedHandler UploadCompleted;

        public event JobInitialUploadFailedHandler UploadFailed;

        public event JobInitialUploadStatusUnknownHandler UploadUnknown;

        /// <summary>
        /// Subscribing here means the connector must be available when Instance is first read.
        /// </summary>
        private JobUploadProgressWatcher()
        {
            DentalShareHelper.Instance.DentalShareConnector.RegisterOnUploadQueueChanged(OnUploadQueueChanged);
        }

        /// <summary>
        /// Loads every .jobInfo file in the folder, records it and reports its current status at
        /// once; unreadable files are logged and skipped.
        /// </summary>
        public void RegisterForUploadProgress(string watchDir)
        {
            if (!Path.IsPathRooted(watchDir))
            {
                throw new ArgumentException("watchDir must be rooted");
            }

            var jobInfoFiles = new string[0];
            try
            {
                jobInfoFiles = Directory.GetFiles(watchDir, "*.jobInfo");
            }
            catch (Exception e)
            {
                if(_log.IsErrorEnabled)
                    _log.ErrorFormat("Could not retrieve files in Watch {0}. {1}", watchDir, e);
                return;
            }

            foreach (var jobInfoFile in jobInfoFiles)
            {
                TransferMetadataJobInfo jobInfo = null;
                try
                {
                    jobInfo = TransferMetadataJobInfo.Load(jobInfoFile);
                }
                catch (Exception e)
                {
                    if (_log.IsErrorEnabled)
                        _log.ErrorFormat("An error occurred loading '{0}'. {1}", jobInfoFile, e);
                    continue;
                }

                var threadId = jobInfo.ThreadId;

                // A thread already known keeps its first job info, but its status is still queried
                // again below.
                if (!_threadGuid2JobInfo.ContainsKey(threadId))
                {
                    _threadGuid2JobInfo.Add(threadId, jobInfo);

                    foreach (var jobInfoEntry in jobInfo.Entries)
                    {
                        if (!_uploadFileIdToThreadGuid.ContainsKey(jobInfoEntry.UploadFileId))
                        {
                            _uploadFileIdToThreadGuid.Add(jobInfoEntry.UploadFileId, threadId);
                        }

                        _projectDirToFileID.AddValue(watchDir, jobInfoEntry.UploadFileId);
                    }
                }

                QueryJobStatusAndNotify(jobInfo);
            }
        }

        /// <summary>
        /// Drops only the file id to thread mapping; the thread's job info stays, so later status
        /// queries can still use it.
        /// </summary>
        public void UnregisterForUploadProgress(string watchDir)
        {
            if (_projectDirToFileID.ContainsKey(watchDir))
            {
                var fileIds = new List<string>(_projectDirToFileID[watchDir]);
                _projectDirToFileID.Remove(watchDir);

                foreach (var fileId in fileIds)
                {
                    _uploadFileIdToThreadGuid.Remove(fileId);
                }
            }
        }

        public void Watch(TransferMetadataJobInfo jobInfo)
        {
            if (!_threadGuid2JobInfo.ContainsKey(jobInfo.ThreadId))
            {
                _threadGuid2JobInfo.Add(jobInfo.ThreadId, jobInfo);

                foreach (var entry in jobInfo.Entries)
                {
                    // Unlike RegisterForUploadProgress, this overwrites an existing mapping, so
                    // the newest thread wins for a repeated file id.
                    _uploadFileIdToThreadGuid[entry.UploadFileId] = jobInfo.ThreadId;
                }
            }

            QueryJobStatusAndNotify(jobInfo);
        }

        protected void OnUploadCompleted(Guid projectId, Guid threadId)
        {
            var handler = UploadCompleted;
            if (handler != null)
            {
                handler(projectId, threadId);
            }
        }

        protected void OnUploadFailed(Guid projectId, Guid threadId, string reason)
        {
            var handler = UploadFailed;
            if (handler != null)
            {
                handler(projectId, threadId, reason);
            }
        }

        protected void OnUploadUnknown(Guid projectId, Guid threadId)
        {
            var handler = UploadUnknown;
            if (handler != null)
            {
                handler(projectId, threadId);
            }
        }

        /// <summary>
        /// An upload in progress raises no event; a later queue change triggers another check.
        /// </summary>
        private void QueryJobStatusAndNotify(TransferMetadataJobInfo jobInfo)
        {
            var status = QueryJobStatus(jobInfo);
            switch (status.Status)
            {
                case UploadStatus.Completed:
                    OnUploadCompleted(jobInfo.ProjectId, jobInfo.ThreadId);
                    break;
                case UploadStatus.Failed:
                    OnUploadFailed(jobInfo.ProjectId, jobInfo.ThreadId, status.FailReason);
                    break;
                case UploadStatus.Unknown:
                    OnUploadUnknown(jobInfo.ProjectId, jobInfo.ThreadId);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// The thread counts as complete only when every entry has finished; the first failed,
        /// unfinished or unknown entry decides the result.
        /// </summary>
        private UploadStatusInfo QueryJobStatus(TransferMetadataJobInfo jobInfo)
        {
            foreach (var entry in jobInfo.Entries)
            {
                JobInfo uploadInfo = null;

                try
                {
                    uploadInfo = DentalShareHelper.Instance.DentalShareConnector.GetStatus(entry.UploadFileId);

                    if (UploadFailedStati.Contains(uploadInfo.Status.ToLowerInvariant()))
                    {
                        return UploadStatusInfo.CreateFailed(uploadInfo.Status);
                    }

                    if (!uploadInfo.FinishedAt.HasValue)
                    {
                        return UploadStatusInfo.CreateInProgress();
                    }
                }
                catch (UnknownJobException)
                {
                    //this means that the file is really not uploaded
                    _log.Warn($"Unknown job, thread {jobInfo.ThreadId}. Entry id {entry.UploadFileId}");

                    return UploadStatusInfo.CreateUnknown();
                }
                catch (Exception e)
                {
                    if (_log.IsErrorEnabled)
                        _log.ErrorFormat("QueryJobStatus failed for {0}. Reason {1}", jobInfo.ThreadId, e);
                    return UploadStatusInfo.CreateUnknown();
                }
            }

            return UploadStatusInfo.CreateSucceeded();
        }

        private void OnUploadQueueChanged(UploadQueueChange change)
        {
            if (change.Finished)
            {
                // The service callback may arrive on another thread, so the check is moved to the
                // UI dispatcher, where the maps and event handlers are used.
                Application.Current.Dispatcher.BeginInvoke(new Action<string>(DoCheckStati), change.JobKey);
            }
        }
        private void DoCheckStati(string jobKey)
        {
            // Job keys that do not belong to a watched thread are ignored.
            if (_uploadFileIdToThreadGuid.ContainsKey(jobKey))
            {
                var threadId = _uploadFileIdToThreadGuid[jobKey];

                if (_threadGuid2JobInfo.ContainsKey(threadId))
                {
                    QueryJobStatusAndNotify(_threadGuid2JobInfo[threadId]);
                }
            }
        }
    }
}
