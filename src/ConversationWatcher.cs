using DentalConfig.Utils;
using RenriNex.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace RenriNex
{
    /// <summary>
    /// Watches one conversation's folder and raises ConversationStatusCanBeChanged when a file
    /// matches an observed status value's autoset filespec.
    /// </summary>
    internal class ConversationWatcher : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ConversationWatcher));

        private Conversation _conversation;

        private FileSystemWatcher _watcher;

        public event ConversationStatusCanBeChangedHandler ConversationStatusCanBeChanged;

        private string _lastStatusKeyword;
        private string _lastStatusValueKeyword;
        private DateTime _lastStatusValueUpdate = DateTime.MinValue;
        private List<Status> _statiForAction = new List<Status>();
        private List<StatusValue> _valuesWithAutosetFilterToObserve = new List<StatusValue>();

        private static StatusConfiguration _statusConfiguration;

        /// <summary>
        /// Starts stopped, so Created events are ignored until Start is called.
        /// </summary>
        private volatile bool _isStopped = true;

        //lock for updating
        private object _lock = new object();

        /// <summary>
        /// One FileSystemWatcher per lower-cased directory, shared by all instances, with a count
        /// of subscribed instances; both maps are only touched while holding _watcherForDir.
        /// </summary>
        private static Dictionary<string, FileSystemWatcher> _watcherForDir = new Dictionary<string, FileSystemWatcher>();
        private static Dictionary<FileSystemWatcher, int> _watcherCounterForDir = new Dictionary<FileSystemWatcher, int>();

        //will be true if config was changed and an update must be applied
        private bool _forceFilter = false;

        static ConversationWatcher()
        {
            _statusConfiguration = StatusConfiguration.Default;
        }

        public ConversationWatcher(Conversation conversation)
        {
            if (conversation == null)
                throw new ArgumentNullException(nameof(conversation));


            _conversation = conversation;
            try
            {
                // If this fails, the constructor returns before the observed values and the
                // watcher are set up, and the empty lists observe nothing.
                _statiForAction = _statusConfiguration.GetStatiForAction(_conversation.RequestedService.Keyword);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Could not configure ConversationWatcher for conversation {0}." +
                    "Error {1}", conversation.ThreadGuid, ex.GetExceptionMessageIncludingInnerExceptions());
                return;
            }
            ConfigureValues2Observe();

            FileSystemWatcher newWatcher = null;
            lock (_watcherForDir)
            {
                var mapKeyDir = conversation.Dir.ToLowerInvariant();
                if (!_watcherForDir.ContainsKey(mapKeyDir))
                {
                    try
                    {
                        newWatcher = new FileSystemWatcher(conversation.Dir, "*.*");
                        newWatcher.EnableRaisingEvents = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(string.Format("An error occurred creating filesystemwatcher for conversation {0} and project {1}.",
                            conversation.ThreadGuid, conversation.ProjectId), ex);
                        // Nothing is registered on failure, so the next instance for the same
                        // directory tries again.
                        return;
                    }
                    _watcherForDir.Add(mapKeyDir, newWatcher);
                    // Starts at zero because every instance, including the creator, increments it
                    // below.
                    _watcherCounterForDir.Add(newWatcher, 0);
                }
                newWatcher = _watcherForDir[mapKeyDir];
                newWatcher.Created += OnFileInWatchedDirCreated;
                var counter = _watcherCounterForDir[newWatcher];
                _watcherCounterForDir[newWatcher] = counter + 1;
                _watcher = newWatcher;
            }
        }

        public void Start()
        {
            _isStopped = false;
            lock (_lock)
            {
                // Clearing the flag makes ConfigureValues2Observe read the conversation's stored
                // last update instead of the locally proposed one.
                _forceFilter = false;
                ConfigureValues2Observe();
            }
            // A null file name checks only existing files, so matches that arrived while stopped
            // are still found.
            CheckForUpdates(null);
        }

        public void Stop()
        {
            _isStopped = true;
        }


        private void ConfigureValues2Observe()
        {

            int startIndex = 0; //0 means: check all statusvalues
            // With _forceFilter set, GetLastUpdate is skipped and the fields assigned in
            // CheckForUpdates are used.
            if (_forceFilter || _conversation.GetLastUpdate(ref _lastStatusKeyword, ref _lastStatusValueKeyword, ref _lastStatusValueUpdate))
            {
                // Example: last status at index 2 gives Skip(3), so only later statuses can
                // trigger a proposal.
                var statusIndex = _statiForAction.FindIndex((s) =>
                {
                    return String.Equals(s.Keyword, _lastStatusKeyword) && s.FindById(
                        _lastStatusValueKeyword) != null;
                });
                //set the start index at the next status (index+1) or 0 if the status was not found
                startIndex = statusIndex + 1;
                if (startIndex <= 0)
                    startIndex = 0;
            }

            _valuesWithAutosetFilterToObserve =
            (
                from s in _statiForAction.Skip(startIndex)
                    // In the moment no filter can be set for a status value which is not available for quick response, this automatic
                    // is for setting status values automatically but only the values with a quick response will be set automatically
                    // if the values only have an auto set filter, only the auto set filter can change them. A quick response
                    // for this quick response button should not to be shown for a status value automatically set. And an updatestatus will trigger
                    // a dealer to update its internal structure, reload the available quick responses and the owner is confused why suddenly
                    // the state changed even if he did nothing -> do not allow that updates are triggered for values which are not available from the start
                from sv in s.StatusValues.Where((sv) => sv.ShowQuickResponseButton && sv.AutosetIfFilespecPresent.Any())
                select sv
            ).ToList();
        }

        private void OnFileInWatchedDirCreated(object sender, FileSystemEventArgs e)
        {
            // Created events arrive on thread-pool threads; _isStopped is volatile so Stop is seen
            // at once.
            if(_isStopped)
                return;
            //something changed. Check.
            CheckForUpdates(e.FullPath);
        }

        private void CheckForUpdates(string fileName)
        {
            StatusValue statusValueWithFilterSetToUse = null;
            // Serializes overlapping Created events and Start, which all rebuild the observed
            // list.
            lock (_lock)
            {
                if (!_valuesWithAutosetFilterToObserve.Any())
                    return; //all values were set by filter, nothing to do here
                if (fileName != null && ".transfermetadata".Equals(Alphaleonis.Win32.Filesystem.Path.GetExtension(fileName), StringComparison.InvariantCultureIgnoreCase))
                    return; //skip events for transfermetadata

                // No break: when several values match, the last one in configuration order wins.
                foreach (var valueToCheck in _valuesWithAutosetFilterToObserve)
                {
                    // Matches either a file found in the top directory, using the last update time
                    // as cutoff, or the created file's own name.
                    if (FileUtil.FindFilesInDirectory(_conversation.Dir, valueToCheck.AutosetIfFilespecPresent, SearchOption.TopDirectoryOnly,
                        _lastStatusValueUpdate).Any()
                        || (fileName != null) && FileUtil.IsFilenameMatchesWildcard(fileName, valueToCheck.AutosetIfFilespecPresent))
                    {
                        statusValueWithFilterSetToUse = valueToCheck;
                    }

                }
                //notify the event handlers that something changed
                if (statusValueWithFilterSetToUse != null)
                {
                    // Recording the proposal locally moves the observed list past this status, so
                    // the same value is not proposed again for later files.
                    _forceFilter = true;
                    _lastStatusKeyword = statusValueWithFilterSetToUse.StatusKeyword;
                    _lastStatusValueKeyword = statusValueWithFilterSetToUse.ValueKeyword;
                    _lastStatusValueUpdate = DateTime.UtcNow;
                    ConfigureValues2Observe();
                }
            }
            // Raised after the lock is released: the handlers run on the UI thread, which may be
            // waiting for the lock in Start.
            if (statusValueWithFilterSetToUse != null)
            {
                OnConversationStatusCanBeChanged(statusValueWithFilterSetToUse);
            }
        }

        protected void OnConversationStatusCanBeChanged(StatusValue newValue)
        {
            var handler = ConversationStatusCanBeChanged;
            if (handler != null)
            {
                // Handlers always run on the UI thread; Invoke blocks the watcher thread until
                // they finish.
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.Invoke(handler, _conversation, newValue);
                    return;
                }
                handler.Invoke(_conversation, newValue);
            }
        }

        #region IDisposable Support
        //implemented Standard-Dispose-Pattern
        //https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose

        private bool _disposed = false;

        /// <summary>
        /// There is no finalizer, so a call with disposing false only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    lock (_watcherForDir)
                    {
                        // Same key as in the constructor, so the shared entry is found.
                        var mapKeyDir = _conversation.Dir.ToLowerInvariant();
                        //unsubscribe from event from outside
                        if (_watcher != null)
                        {
                            _watcher.Created -= OnFileInWatchedDirCreated;
                        }


                        if (_watcher != null && _watcherCounterForDir.ContainsKey(_watcher))
                        {
                            var counter = _watcherCounterForDir[_watcher];
                            // Keeps the count from going negative.
                            if (counter > 0)
                            {
                                counter--;
                                _watcherCounterForDir[_watcher] = counter;
                            }
                            // The last user disposes the shared watcher; the map entry is removed
                            // only if it still points to this watcher.
                            if (counter == 0)
                            {
                                _watcherCounterForDir.Remove(_watcher);
                                FileSystemWatcher fsw = null;
                                if (_watcherForDir.TryGetValue(mapKeyDir, out fsw) && fsw == _watcher)
                                {
                                    _watcherForDir.Remove(mapKeyDir);
                                }

                                _watcher.EnableRaisingEvents = false;
                                _watcher.Dispose();
                            }
                        }
                    }

                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
