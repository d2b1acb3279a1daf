using RenriNex.Model;
using DentalShareServiceInterface.Events;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

/*
 * Class for watching for upload status of files.
 * Instance of type TransferMetadataJobInfo, which is containing ThreadID and UploadFileIds for
 * all files which belong to this thread (add entity, attachement etc..)
 * 
 * DentalShareConnector.HandleUploadQueueChange -> sends UploadQueueChange (with UploadFileID) 
 * Whenever an UploadFileId changes 'state', this method is called. 
 * The UploadFileIds in TransferMetadataJobInfo (Step before that) are those 
 * returned after initial upload, but before 'HandleUploadQueueChange' deletes those.
 * By Checking against the UploadFileIds in TransferMetadataJobInfo, sender can check if it needs to handle this update.
 * 
 * Because errors might have occured during the upload, we need to recall for the relevant UploadFileIds
 * the status. (because the changes may happen after the ffirst initial query)
 * 
 * Most jobs get 'ready' when upload has finished. For status queries however, thats not enough
 * We need to check if the job has finished which is e.g. when FinishedAt is set.
 * Additionally we explicitly need to check for certain status (see UploadFailedStati)
 */
namespace RenriNex
{
    /// <summary>
    /// Singleton keeping two lookups: thread id to its job info, and UploadFileId to thread id. A
    /// queue change carries only an UploadFileId, so both lookups are needed to get back to the
    /// whole thread. The maps have no lock of their own; queue changes are moved to the dispatcher
    /// before they read them.
    /// </summary>
    class JobUploadProgressWatcher
    {
        public event JobInitialUploadCompletedHandler? UploadCompleted;
        public event JobInitialUploadFailedHandler? UploadFailed;
        public event JobInitialUploadStatusUnknownHandler? UploadUnknown;


        /// <summary>
        /// Contains <see cref="TransferMetadataJobInfo"/>  by threadId which describes the thread and fileId's it contains.
        /// </summary>
        Dictionary<Guid, TransferMetadataJobInfo> _threadGuid2JobInfo = new Dictionary<Guid, TransferMetadataJobInfo>();

        /// <summary>
        /// Contains threadId by UploadFileIds which are part of this thread
        /// </summary>
        Dictionary<string, Guid> _uploadFileIdToThreadGuid = new Dictionary<string, Guid>();

        /// <summary>
        /// Watch directory to the UploadFileIds registered from it, used only so
        /// UnregisterForUploadProgress can drop a whole directory at once.
        /// </summary>
        MultiValueDictionary<string, string> _projectDirToFileID = new MultiValueDictionary<string, string>();

        /// <summary>
        /// Kept lower-case and matched against the lower-cased service status, so the comparison
        /// ignores case. Any of these marks the whole thread failed.
        /// </summary>
        private static readonly List<String> UploadFailedStati = new List<string>
        {
            "Stopped",
            "Aborted",
            "Blocked",
            "Canceled",
            "Unknown"
        }.Select(i => i.ToLowerInvariant()).ToList();

        private static ILog _log = LogManager.GetLogger(typeof(JobUploadProgressWatcher));

        private static object _singleTonLockObject = new object();

        private static JobUploadProgressWatcher _instance = null;

        public static JobUploadProgressWatcher Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_singleTonLockObject)
                    {
                        // Checked again inside the lock so two first callers still create only one
                        // instance.
                        if (_instance == null)
                        {
                            _instance = new JobUploadProgressWatcher();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Runs once per process because of the singleton, so the queue-change handler is
        /// registered once. DentalShareHelper must be ready at the first access to Instance.
        /// </summary>
        JobUploadProgressWatcher()
        {
            DentalShareHelper.Instance.DentalShareConnector.RegisterOnUploadQueueChanged(OnUploadQueueChanged);
        }

        /// <summary>
        /// Loads every *.jobInfo file in watchDir, registers it and queries its status at once, so
        /// events can fire before this returns. A non-rooted path throws. An unreadable directory
        /// is logged and ignored. An unreadable file is skipped.
        /// </summary>
        public void RegisterForUploadProgress(string watchDir)
        {
            if (!Alphaleonis.Win32.Filesystem.Path.IsPathRooted(watchDir))
            {
                throw new ArgumentException("watchDir must be rooted");
            }
            string[] files = null;

            try
            {
                files = Alphaleonis.Win32.Filesystem.Directory.GetFiles(watchDir, "*.jobInfo");
            }
            catch (Exception e)
            {
                if (_log.IsErrorEnabled)
                {
                    _log.ErrorFormat("Could not retrieve files in Watch {0}. {1}", watchDir, e);
                }
                return;
            }


            foreach (string jobInfoFile in files)
            {
                TransferMetadataJobInfo jobInfo = null;

                try
                {
                    jobInfo = TransferMetadataJobInfo.Load(jobInfoFile);
                }
                catch (Exception e)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("An error occurred loading '{0}'. {1}", jobInfoFile,e);
                    }
                    // any ways
                    continue;
                }               

               Guid threadID = jobInfo.ThreadId;
                // A thread already known keeps its first job info and its ids are not added again,
                // but its status is still queried below.
                if (!_threadGuid2JobInfo.ContainsKey(threadID))
                {
                    _threadGuid2JobInfo.Add(threadID, jobInfo);
                    foreach (TransferMetadataJobInfoEntry entry in jobInfo.Entries)
                    {
                        // The first thread to claim an UploadFileId keeps it. Watch instead
                        // overwrites, so there the last one wins.
                        if (!_uploadFileIdToThreadGuid.ContainsKey(entry.UploadFileId))
                        {
                            _uploadFileIdToThreadGuid.Add(entry.UploadFileId,threadID);
                        }
                        _projectDirToFileID.AddValue(watchDir, entry.UploadFileId);
                    }
                }
                // ok, lets ask dentalshareconnector    
                QueryJobStatusAndNotify(jobInfo);      
            }
        }

        /// <summary>
        /// Removes all registered transfers for watchDir. 
        /// This must be called when a project unauthorized event comes in
        /// </summary>
        /// <param name="watchDir"></param>
        public void UnregisterForUploadProgress(string watchDir)
        {
            // Only the UploadFileId-to-thread links are removed. Later queue changes for these ids
            // then find nothing in DoCheckStati and are ignored.
            if (_projectDirToFileID.ContainsKey(watchDir))
            {
                var toRemove = new List<String>(_projectDirToFileID[watchDir]);
                _projectDirToFileID.Remove(watchDir);
                
                foreach (string item in toRemove)
                {
                    _uploadFileIdToThreadGuid.Remove(item);
                }
            }
        }

        /// <summary>
        /// Tell watcher, that a new thread is sent.
        /// </summary>
        /// <param name="jobInfo"></param>
        public void Watch(TransferMetadataJobInfo jobInfo)
        {
            if (!_threadGuid2JobInfo.ContainsKey(jobInfo.ThreadId))
            {
                _threadGuid2JobInfo.Add(jobInfo.ThreadId, jobInfo);
                foreach (var item in jobInfo.Entries)
                {
                    // Ids added here are not recorded per directory, so
                    // UnregisterForUploadProgress never removes them.
                    _uploadFileIdToThreadGuid[item.UploadFileId] = jobInfo.ThreadId;
                }
            }
            QueryJobStatusAndNotify(jobInfo);
        }
       

       
        protected void OnUploadCompleted(Guid projectId, Guid threadId)
        {
            UploadCompleted?.Invoke(projectId, threadId);
        }

        protected void OnUploadFailed(Guid projectId, Guid threadId, string reason)
        {
            UploadFailed?.Invoke(projectId, threadId, reason);

        }

        protected void OnUploadUnknown(Guid projectId,Guid threadId)
        {
            UploadUnknown?.Invoke(projectId, threadId);
        }

        /// <summary>
        /// InProgress raises no event. The thread stays watched and is queried again on the next
        /// finished queue change. Completed and Failed are final: the thread is no longer watched,
        /// so later queue changes of its entries raise nothing again.
        /// </summary>
        private void QueryJobStatusAndNotify(TransferMetadataJobInfo jobInfo)
        {
            UploadStatusInfo status = QueryJobStatus(jobInfo);
            if (status.Status == UploadStatus.Completed || status.Status == UploadStatus.Failed)
            {
                _threadGuid2JobInfo.Remove(jobInfo.ThreadId);
            }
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
                    break;
            }
        }

        /// <summary>
        /// Stops at the first entry that decides the result. Example with entries A, B, C: A
        /// finished and B "Aborted" gives Failed("Aborted") and C is never queried. A finished and
        /// B without FinishedAt gives InProgress. All finished gives Succeeded, as does an empty
        /// Entries. Any exception gives Unknown.
        /// </summary>
        private UploadStatusInfo QueryJobStatus(TransferMetadataJobInfo jobInfo)
        {
            foreach (var entry in jobInfo.Entries)
            {
                DentalShareServiceInterface.JobInfo status = null;
                try
                {
                    status = DentalShareHelper.Instance.DentalShareConnector.GetStatus(entry.UploadFileId);
                    // status can only be success, if the job is finished
                    if (UploadFailedStati.Contains(status.Status.ToLowerInvariant()))
                    {
                        return UploadStatusInfo.CreateFailed(status.Status);
                    }
                    // Runs after the failure check, so a failed job that has no FinishedAt is
                    // reported as failed, not in progress.
                    if (!status.FinishedAt.HasValue)
                    {
                        return UploadStatusInfo.CreateInProgress();
                    }
                }
                catch (DentalShareConnector.UnknownJobException)
                {
                    _log.Warn($"Unknown job, thread {jobInfo.ThreadId}. Entry id {entry.UploadFileId}");
                    return UploadStatusInfo.CreateUnknown();
                }
                catch (Exception e)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("QueryJobStatus failed for {0}. Reason {1}", jobInfo.ThreadId, e);
                    }
                    return UploadStatusInfo.CreateUnknown();
                }
            }
            return UploadStatusInfo.CreateSucceeded();
        }

        void OnUploadQueueChanged(UploadQueueChange change)
        {
            if (change.Finished)
            {
                // Only finished changes matter. BeginInvoke returns at once and runs the check
                // later on the UI dispatcher, so the events are raised on the UI thread. It needs
                // Application.Current.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,new Action<string>(DoCheckStati),change.JobKey);
            }
        }

        /// <summary>
        /// jobKey is an UploadFileId. Ids that are not registered are ignored. The whole thread is
        /// queried again, so Completed can only follow once its last entry has finished.
        /// </summary>
        private void DoCheckStati(string jobKey)
        {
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
