/*
 * Keeps an in-memory index of conversation threads built from transfer metadata files in project
 * directories, and shows a conversation's details in the WPF UI. GetConversations reads a
 * project's metadata files and groups them by thread GUID. Create builds a Conversation from each
 * group and records it in the thread-GUID dictionary, and the results fill a per-project
 * ObservableCollection that AddOrCreateConversation later extends as new metadata arrives. Upload
 * events look up conversations in that same thread dictionary to update their upload status.
 * Routed commands bound on Control open a details view, either in place of the element marked by
 * the attached property or in a separate owned window. ReleaseProjectWatch drops a project's
 * entries, watchers and open view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using RenriNex.Model;
using System.Windows.Controls;
using RenriNex.Utils;
using log4net;
using RenriNex.View;
using System.Windows.Input;
using Alphaleonis.Win32.Filesystem;
using System.Text.RegularExpressions;
using RenriNex.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using Forms = System.Windows.Forms;

namespace RenriNex
{
	/// <summary>
	/// The constructor is private, so instances come only from Instance, which creates at most one;
	/// its command bindings, upload subscriptions and messenger registration are therefore set up
	/// once.
	/// </summary>
	public sealed class ConversationManager : GalaSoft.MvvmLight.ViewModelBase
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(ConversationManager));
		/// <summary>
		/// Only one target is kept and it is static, so marking a second element replaces the
		/// first.
		/// </summary>
		static FrameworkElement _replaceTarget;
		/// <summary>
		/// Setting this attached property to true on a FrameworkElement marks it as the slot that
		/// the details view is swapped into; see PropertyChangedCallback.
		/// </summary>
		public static readonly DependencyProperty ReplaceThisControlWithConversationDetailsProperty = DependencyProperty.RegisterAttached("ReplaceThisControlWithConversationDetails", typeof(bool), typeof(ConversationManager), new FrameworkPropertyMetadata(false, PropertyChangedCallback));
		/// <summary>
		/// Raised with the conversation (which may be null) and the exception message when building
		/// a conversation or its view model throws.
		/// </summary>
		public event Action<Conversation, string> ConversationCreationFailed;
		static readonly object CreationLock = new object();
		static ConversationManager _defaultInstance;
		/// <summary>
		/// Floating details window, used when no panel-hosted replace target exists; the window's
		/// Closed handler resets it to null.
		/// </summary>
		Window _messageWindowNew;
		/// <summary>
		/// Details view currently swapped into the replace target's panel, or null while the target
		/// itself is displayed.
		/// </summary>
		FrameworkElement _conversationView;

		/// <summary>
		/// Filled by Create; AddToConversation and the upload handlers look threads up here, so a
		/// thread is reachable only after its conversation has been built.
		/// </summary>
		private Dictionary<Guid, Conversation> _threadGuid2Conversation = new Dictionary<Guid, Conversation>();
		/// <summary>
		/// GetConversations hands out this collection and later refills the same instance instead
		/// of replacing it, so existing bindings keep seeing changes.
		/// </summary>
		private Dictionary<Guid, ObservableCollection<ConversationViewModel>> _projectGuid2Conversation = new Dictionary<Guid, ObservableCollection<ConversationViewModel>>();
		/// <summary>
		/// The first directory recorded for a GUID is kept; ReleaseProjectWatch uses it to
		/// unregister upload progress.
		/// </summary>
		private Dictionary<Guid, string> _projectGuid2ProjectDir = new Dictionary<Guid, string>();
		/// <summary>
		/// Both GetWatcherForConversation and ReleaseProjectWatch lock on this dictionary itself
		/// before touching it.
		/// </summary>
		private Dictionary<Conversation, ConversationWatcher> _conv2WatcherMapping = new Dictionary<Conversation, ConversationWatcher>();
		private Conversation _currentConversation;

		ConversationManager()
		{
			// Class-level bindings on Control let any control in the application execute these
			// commands and reach the handlers below.
			CommandManager.RegisterClassCommandBinding(
				typeof(Control),
				new CommandBinding(Commands.OpenConversationDetails, ExecuteOpenConversationDetails));

			CommandManager.RegisterClassCommandBinding(
				typeof(Control),
				new CommandBinding(Commands.StatusClickInfoOption, ExecuteShowStatusClickInfoOption));

			CommandManager.RegisterClassCommandBinding(
				typeof(Control),
				new CommandBinding(Commands.OpenFileInExplorer, ExecuteOpenFileInExplorer));

			// The upload handlers match events to conversations by thread GUID through
			// _threadGuid2Conversation.
			JobUploadProgressWatcher.Instance.UploadCompleted += OnUploadCompleted;
			JobUploadProgressWatcher.Instance.UploadFailed += OnUploadFailed;
			JobUploadProgressWatcher.Instance.UploadUnknown += OnUploadUnknown;

			// Only OpenFileDialogMessage instances sent with this token reach OnOpenFileDialog.
			Messenger.Default.Register<OpenFileDialogMessage>(this, Tokens.OpenFileDialogToken, OnOpenFileDialog, false);
		}

		/// <summary>
		/// DependencyProperty ReplaceThisControlWithConversationDetailsProperty setter
		/// </summary>
		public static void SetReplaceThisControlWithConversationDetails(UIElement element, Boolean value)
		{
			element.SetValue(ReplaceThisControlWithConversationDetailsProperty, value);
		}

		/// <summary>
		/// DependencyProperty ReplaceThisControlWithConversationDetailsProperty getter
		/// </summary>
		public static Boolean GetReplaceThisControlWithConversationDetails(UIElement element)
		{
			return (Boolean)element.GetValue(ReplaceThisControlWithConversationDetailsProperty);
		}

		private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FrameworkElement fe = d as FrameworkElement;
			// Only a true value on a FrameworkElement sets the target; any other change clears it,
			// even one on a different element. For example, setting false on element B clears a
			// target that was element A.
			if (fe != null && (bool)e.NewValue)
			{
				_replaceTarget = fe;
				return;
			}

			_replaceTarget = null;
		}

		public static ConversationManager Instance
		{
			get
			{
				// Uses a double-checked lock to ensure thread-safety
				if (_defaultInstance == null)
				{
					lock (CreationLock)
					{
						if (_defaultInstance == null)
						{
							_defaultInstance = new ConversationManager();
						}
					}
				}

				return _defaultInstance;
			}
		}


		/// <summary>
		/// Check if conversation detail view is visible and swap it with the root control
		/// </summary>
		public void DetachConversationDialog()
		{
			OnConversationViewCloseRequested();
		}


		/// <summary>
		/// Returns false for an unknown project or an empty collection, and true when at least one
		/// conversation model has IsOwner set.
		/// </summary>
		public bool IsSentToPartner(Guid projectGuid)
		{
			ObservableCollection<ConversationViewModel> existing = null;
			bool found = false;
			if (_projectGuid2Conversation.TryGetValue(projectGuid, out existing))
			{
				found = existing.Any(c => c.Model.IsOwner);
			}

			return found;
		}

		/// <returns>configuration status info or null if project can not be determined or no metatdata files can be found in project dir</returns>
		public string GetLastConversationStatus(string projectDir)
		{
			if (!Path.IsPathRooted(projectDir))
			{
				throw new ArgumentException("projectDir not rooted");
			}

			string[] metadataFiles = null;
			try
			{
				// Searches only the top level of projectDir.
				metadataFiles = Directory.GetFiles(projectDir, "*.transfermetadata");
			}
			catch (Exception ex)
			{
				_logger.Error("Error obtaining files in GetLastConversationStatus:" + ex.Message);
				return null;
			}

			if (metadataFiles == null || metadataFiles.Length == 0)
			{
				return null;
			}

			IEnumerable<DentalshareTransferMetadata> conversationMetadataByDate = null;
			try
			{
				// Loads each file, drops null results and entries with an empty thread GUID, and
				// sorts oldest first. ToList runs the loading inside this try, so Load exceptions
				// are caught here rather than surfacing later at LastOrDefault.
				conversationMetadataByDate = metadataFiles
				.Select(pf => new
				{
					fn = pf,
					tm = DentalshareTransferMetadata.Load(pf)
				})
				.Where(a => a.tm != null && a.tm.ThreadGUID != Guid.Empty)
				.OrderBy(a => a.tm.CreationDateUtc)
				.Select(a => a.tm)
				.ToList();
			}
			catch (Exception ex)
			{
				_logger.Error("Error loading  transfer metadata in GetLastConversationStatus:" + ex.Message);
				return null;
			}

			// Picks the newest metadata that has any status update and returns the id of its last
			// update. Example: A (older, two updates) and B (newer, none) gives A's second update;
			// if no metadata has updates, the result is null.
			var threadMetadata = conversationMetadataByDate.LastOrDefault(tm => tm.StatusUpdate.Any());
			if (null != threadMetadata)
			{
				return threadMetadata.StatusUpdate.Last().GetIdAsString();
			}

			return null;
		}


		/// <param name="isSender">true if dentalshareMetadata was sent by current workstation</param>
		/// <returns> true if a conversation was added or appended</returns>
		public bool AddOrCreateConversation(DentalshareTransferMetadata dsmtd, string projectDir, string projectName, bool isSender = false)
		{

			if (null == dsmtd)
			{
				throw new ArgumentNullException("argument null");
			}

			// Metadata not in bidirectional format is ignored and reported as not added.
			if (!dsmtd.IsSentUsingBidirectionalFormat)
			{
				return false;
			}

			// A request for an already known thread is not added again; responses pass on to
			// AddToConversation.
			if (_threadGuid2Conversation.ContainsKey(dsmtd.ThreadGUID) && !dsmtd.IsResponse)
			{
				return false;
			}

			if (!dsmtd.IsResponse)
			{
				AddConversation(dsmtd, projectDir, projectName, isSender);
				return true;
			}

			// A response is appended only when its thread is already indexed; otherwise the result
			// is false.
			return AddToConversation(dsmtd);
		}

		private bool AddToConversation(DentalshareTransferMetadata dsmtd)
		{
			if (_threadGuid2Conversation.ContainsKey(dsmtd.ThreadGUID))
			{
				Conversation conv;
				ConversationEntryDirection direction;

				conv = _threadGuid2Conversation[dsmtd.ThreadGUID];
				// The sender is compared case-insensitively with the conversation's recipient; a
				// match means incoming, and anything else, including a null sender, means
				// outgoing.
				direction = string.Equals(dsmtd.Sender, conv.Recipient, StringComparison.InvariantCultureIgnoreCase)
							? ConversationEntryDirection.IncomingMessage
							: ConversationEntryDirection.OutcomingMessage;
				conv.AddConversationEntry(new ConversationEntry(dsmtd, direction));
				return true;
			}

			return false;
		}

		public ObservableCollection<ConversationViewModel> GetConversations(
			Guid projectGuid,
			string projectDir,
			string projectId,
			string dentalshareUser)
		{
			if (!Path.IsPathRooted(projectDir))
			{
				throw new ArgumentException("projectDir not rooted");
			}

			ObservableCollection<ConversationViewModel> conversationViewModels = null;

			// Both per-project entries are created on the first call, so later calls and
			// AddConversation share the same collection.
			if (!_projectGuid2Conversation.ContainsKey(projectGuid))
			{
				_projectGuid2Conversation.Add(projectGuid, new ObservableCollection<ConversationViewModel>());
			}

			if (!_projectGuid2ProjectDir.ContainsKey(projectGuid))
			{
				_projectGuid2ProjectDir.Add(projectGuid, projectDir);
			}

			conversationViewModels = _projectGuid2Conversation[projectGuid];

			string[] metadataFiles = null;
			try
			{
				// If listing fails, the error is logged and the call continues as if there were no
				// files.
				metadataFiles = Directory.GetFiles(projectDir, "*.transfermetadata");
			}
			catch (Exception ex)
			{
				_logger.ErrorFormat("Error retrieving files in GetConversations {0}. {1}", projectDir, ex.Message);
			}

			// With no files, the existing collection is returned unchanged, neither cleared nor
			// registered for upload progress.
			if (metadataFiles == null || metadataFiles.Length == 0)
			{
				return conversationViewModels;
			}

			var transferMetadataList = new List<DentalshareTransferMetadata>();
			foreach (string metadataFile in metadataFiles)
			{
				// A file that fails to load or loads as null is logged and skipped; the remaining
				// files are still processed.
				try
				{
					DentalshareTransferMetadata tm = DentalshareTransferMetadata.Load(metadataFile);
					if (null != tm)
					{
						transferMetadataList.Add(tm);
					}
					else
					{
						_logger.ErrorFormat("Error loading DentalshareTransferMetadata {0} in GetConversations - entity is null", metadataFile);
					}
				}
				catch (Exception ex)
				{
					_logger.ErrorFormat("Error loading DentalshareTransferMetadata {0} in GetConversations: {1}", metadataFile, ex.Message);
				}
			}

			// Groups by thread, sorts each group oldest first so Data[0] is the thread start, then
			// orders the groups by start date, newest first. Example: threads starting at t5 and
			// t3 give t5 then t3.
			var q =
				transferMetadataList
				.Where(tm => tm.ThreadGUID != Guid.Empty)
				.GroupBy(tm => tm.ThreadGUID)
				.Select(metadataGroup => new { Key = metadataGroup.Key, Data = metadataGroup.OrderBy(t => t.CreationDateUtc).ToList() })
				.OrderByDescending(e => e.Data.First().CreationDateUtc) // most recent first
				.ToList();

			// Clearing happens only after all files are read, then the same instance is rebuilt in
			// the order of q.
			conversationViewModels.Clear();
			foreach (var convGroup in q)
			{
				Conversation conv = null;
				try
				{
					// Create throws InvalidOperationException when a group begins with a response;
					// that thread is skipped without raising the event. Any other exception raises
					// ConversationCreationFailed, with conv still null if Create itself threw.
					conv = Create(projectDir, projectId, convGroup.Data, dentalshareUser);
					conversationViewModels.Add(new ConversationViewModel(conv));
				}
				catch (InvalidOperationException)
				{
					_logger.Error("Invalid conversation state - conversation does not start with request:" + convGroup.Key.ToString());
				}
				catch (Exception ex)
				{
					_logger.ErrorFormat("Error creating conversation with guid {0}. {1}", convGroup.Key, ex.Message);
					OnConversationCreationFailed(conv, ex);
				}
			}

			// mark duplicates
			foreach (var grp in conversationViewModels.GroupBy(c => MakeLowerInvariant(c.Model.Sender) + "#" + c.Model.RequestedService.Keyword))
			{
				// Conversations are keyed by lowercased sender plus "#" plus the service keyword.
				// A null sender concatenates as empty, so it shares a key with an empty sender.
				int count = grp.Count();
				if (count > 1)
				{
					foreach (var cm in grp)
					{
						// The collection is newest first, so numbering counts down: three matches
						// get 3, 2 and 1, with the newest highest. Conversations without a
						// duplicate keep their existing number.
						cm.Model.ConversationNumber = count--;
					}
				}
			}

			// Legacy conversations are added after numbering, so they are never numbered here and
			// always come last.
			foreach (var legacyConversation in CreateLegacyConversations(projectDir, projectId, dentalshareUser, transferMetadataList))
			{
				conversationViewModels.Add(new ConversationViewModel(legacyConversation));
			}

			// Registration happens on every call that finds metadata files.
			JobUploadProgressWatcher.Instance.RegisterForUploadProgress(projectDir);

			return conversationViewModels;
		}

		private static string MakeLowerInvariant(string s)
		{
			// Null passes through unchanged instead of throwing.
			if (s == null)
			{
				return s;
			}

			return s.ToLowerInvariant();
		}

		/// <summary>
		/// Scans candidateList for metatdata not part of bidirectional conversation and converts them to legacy conversations
		/// </summary>
		private List<Conversation> CreateLegacyConversations(string projectDir, string projectId, string dentalshareUserSentData, List<DentalshareTransferMetadata> candidateList)
		{
			var conversationList = new List<Conversation>(); 

			if (null != candidateList)
			{
				// Each legacy item becomes its own conversation with a single incoming entry,
				// owner false and the legacy service.
				var legacyTransferMetadata = candidateList.Where(c => c.IsUnidirectionalLegacyFormat).ToList();
				Conversation conv = null;
				foreach (var transferMetadata in legacyTransferMetadata)
				{
					// This overwrites Sender on the shared metadata object that the caller's list
					// also holds.
					transferMetadata.Sender = dentalshareUserSentData;
					conv = new Conversation(projectDir, projectId,
						owner: false,
						requestedService: ServiceInfo.LegacyService,
						history: new List<ConversationEntry> { new ConversationEntry(transferMetadata, ConversationEntryDirection.IncomingMessage) });
					conversationList.Add(conv);
				}
			}

			return conversationList;
		}

		/// <summary>
		/// Remove conversations for project
		/// </summary>
		public void ReleaseProjectWatch(Guid projectGuid)
		{
			// An empty GUID returns at once, and the details view is left as it is.
			if (Guid.Empty == projectGuid)
			{
				return;
			}

			ObservableCollection<ConversationViewModel> existing = null;
			if (_projectGuid2Conversation.TryGetValue(projectGuid, out existing))
			{
				_projectGuid2Conversation.Remove(projectGuid);
				string projectDir = null;
				if (_projectGuid2ProjectDir.TryGetValue(projectGuid, out projectDir))
				{
					_projectGuid2ProjectDir.Remove(projectGuid);
					JobUploadProgressWatcher.Instance.UnregisterForUploadProgress(projectDir);
				}
				else
				{
					_logger.WarnFormat("No project associated witht project guid {0}", projectGuid);
				}

				// The current conversation is cleared only when it belongs to the released
				// project.
				Conversation conv = _currentConversation;
				if (null != conv)
				{
					if (conv.ProjectGuid.Equals(projectGuid))
					{
						this.CurrentConversation = null;
					}
				}

				// For each conversation: cleanup, removal from the thread index, and disposal of
				// its watcher if one was created.
				foreach (var conversation in existing)
				{
					conversation.Cleanup();
					_threadGuid2Conversation.Remove(conversation.Model.ThreadGuid);
					lock (_conv2WatcherMapping)
					{
						if (_conv2WatcherMapping.Remove(conversation.Model, out var watcher))
						{
							watcher.Dispose();
						}
					}
				}
			}
			else
			{
				_logger.WarnFormat("Could not find conversations for project guid {0}", projectGuid);
			}

			// This runs even when the project was unknown, restoring the replace target if a
			// panel-hosted view is shown.
			DetachConversationDialog();
		}

		public bool IsAnyTaskPendingForProject(Guid projectGuid)
		{
			if (Guid.Empty == projectGuid)
			{
				return false;
			}

			ObservableCollection<ConversationViewModel> existing = null;
			if (_projectGuid2Conversation.TryGetValue(projectGuid, out existing))
			{
				// _conversationView is set only for panel-hosted views, so a floating window never
				// counts. The result is true only when that view's conversation is one of this
				// project's conversations, compared by reference, and its long-running task is
				// active.
				var currConvViewModel = _conversationView == null ? null : _conversationView.DataContext as ResponseViewModel;

				return
					(existing != null) &&
					(currConvViewModel != null) &&
					existing.Any(c => ReferenceEquals(c.Model, currConvViewModel.Conversation))
					&& currConvViewModel.IsLongRunningTaskWhichShouldBeFinishedOrCanceledRunning;
			}

			return false;
		}

		private void AddConversation(DentalshareTransferMetadata threadStart, string projectDir, string projectId, bool isSender)
		{
			if (null == threadStart)
			{
				throw new ArgumentNullException("threadStart");
			}

			if (threadStart.IsResponse)
			{
				throw new InvalidOperationException("threadStart is response");
			}

			// When isSender is true, a null user makes Create mark the conversation as owned.
			// Otherwise the request's own sender is passed, so ownership holds only if that sender
			// equals the recipient, ignoring case.
			var conv = Create(projectDir, projectId,
				new List<DentalshareTransferMetadata>() { threadStart },
				isSender ? null : threadStart.Sender
			);

			// Metadata without a project GUID is filed under Guid.Empty.
			Guid threadStartProjectGuid = threadStart.ProjectGUID.GetValueOrDefault();
			if (!_projectGuid2Conversation.ContainsKey(threadStartProjectGuid))
			{
				_projectGuid2Conversation.Add(threadStartProjectGuid, new ObservableCollection<ConversationViewModel>());
			}

			ConversationViewModel viewModel = null;
			try
			{
				viewModel = new ConversationViewModel(conv);
			}
			catch (Exception ex)
			{
				OnConversationCreationFailed(conv, ex);
				return;
			}

			ObservableCollection<ConversationViewModel> conversations = _projectGuid2Conversation[threadStartProjectGuid];
			// The new conversation is inserted before the first one with an earlier request date,
			// keeping newest-first order. Example: dates [t9, t5, t2] plus t6 gives index 1 and
			// [t9, t6, t5, t2]; with no earlier date, it is appended.
			ConversationViewModel elem = conversations.FirstOrDefault(c => c.Model.RequestDateUtc < conv.RequestDateUtc);
			int index = -1;
			if (null != elem)
			{
				index = conversations.IndexOf(elem);
			}

			if (index >= 0)
			{
				conversations.Insert(index, viewModel);
			}
			else
			{
				conversations.Add(viewModel);
			}

			// Matches on an equal requested service and a case-insensitively equal sender; the new
			// conversation is included in the matches.
			var duplicates = conversations.Where(cvm => object.Equals(cvm.Model.RequestedService, conv.RequestedService) && string.Equals(cvm.Model.Sender, conv.Sender, StringComparison.InvariantCultureIgnoreCase)).ToList();

			int count = 0;
			if ((count = duplicates.Count) > 1)
			{
				// The lambda decrements the captured count, so matches are numbered in list order
				// from the total down to 1.
				duplicates.ForEach(cvm => cvm.Model.ConversationNumber = count--);
			}
		}

		internal ConversationWatcher GetWatcherForConversation(Conversation conversation)
		{
			if (null == conversation)
			{
				throw new ArgumentNullException("conversation");
			}

			// Owned conversations get no watcher; any other conversation gets one created on first
			// request and reused until ReleaseProjectWatch disposes it.
			if (conversation.IsOwner)
			{
				return null;
			}

			lock (_conv2WatcherMapping)
			{
				if (!_conv2WatcherMapping.ContainsKey(conversation))
				{
					_conv2WatcherMapping.Add(conversation, new ConversationWatcher(conversation));
				}

				return _conv2WatcherMapping[conversation];
			}
		}

		private Conversation Create(string conversationDir, string projectId, IList<DentalshareTransferMetadata> items, string dentalshareUser)
		{
			// Callers must pass at least one item, with the thread start first.
			if (null == items || !items.Any())
			{
				throw new ArgumentException("items cannot be empty");
			}

			var conversationStart = items[0];
			if (conversationStart.IsResponse)
			{
				throw new InvalidOperationException("conversation must start with request");
			}

			// If there is no sender information associated with who we are (i.e. dentalshareUser is null),
			// then we have to just assume that this user owns the conversation.
			//
			// If dentalshareUser matches the recipient of the first entry in a conversation then that conversation
			// is owned by the user.
			// Otherwise, if it doesn't match the recipient nor the sender of the first entry in a conversation,
			// we probably have some confusion, and we certainly shouldn't take ownership in this scenario.
			//
			// Otherwise, since the user is the sender, that means that they're not the owner.
			bool owner = null == dentalshareUser || 
				dentalshareUser.Equals(conversationStart.Recipient, StringComparison.InvariantCultureIgnoreCase);

			// Directions use an ordinal, case-sensitive comparison. Example: the user is not the
			// owner and the start goes from A to B; a reply from B to A has recipient A, which
			// equals the start's sender A, so it is outgoing.
			var entries = items.Select(item => new ConversationEntry(
				item,
				// The string.Equals usage here is a bit odd: we're checking to see if the current workstation user "owns" the conversation
				// and is the sender of the transfermetadata.
				(string.Equals(conversationStart.Sender, owner ? item.Sender : item.Recipient) ? ConversationEntryDirection.OutcomingMessage : ConversationEntryDirection.IncomingMessage))
			)
			.ToList();

			var conv = new Conversation(conversationDir, projectId, owner, conversationStart.RequestedService, entries.ToList());
			// A later Create for the same thread replaces the indexed conversation, so upload
			// events then update the newest object.
			if (!_threadGuid2Conversation.ContainsKey(conversationStart.ThreadGUID))
			{
				_threadGuid2Conversation.Add(conversationStart.ThreadGUID, conv);
			}
			else
			{
				_threadGuid2Conversation[conversationStart.ThreadGUID] = conv;
			}

			return conv;
		}

		/// <summary>
		/// Gets or sets CurrentConversation
		/// </summary>
		public Conversation CurrentConversation
		{
			get { return _currentConversation; }
			// Set raises PropertyChanged only when the value actually changes.
			set { Set(() => CurrentConversation, ref _currentConversation, value);}
		}

		private void ExecuteOpenConversationDetails(object sender, ExecutedRoutedEventArgs e)
		{
			// Any parameter that is not a Conversation is ignored.
			Conversation conv = e.Parameter as Conversation;

			if (null == conv)
			{
				return;
			}

			if (conv.IsLegacy)
			{
				DentalGUIHelper.SolverenNotification.Show("Dentalshare.LegacyConversation", "Information", MessageBoxImage.Information, true);
				return;
			}

			var existingResponseViewModel = _conversationView == null ? null : _conversationView.DataContext as ResponseViewModel;
			if (existingResponseViewModel != null)
			{
				// A running long task blocks switching and shows a notice; otherwise the old
				// view's pending tasks are cancelled first.
				if (existingResponseViewModel.IsLongRunningTaskWhichShouldBeFinishedOrCanceledRunning)
				{
					DentalGUIHelper.SolverenNotification.Show("Dentalshare.WaitingForTaskToComplete", "Information", MessageBoxImage.Information, true);
					return;
				}
				else
				{
					existingResponseViewModel.CancelLongRunningTasks();
				}
			}

			// Executing the command on the open conversation toggles it closed. This restores the
			// replace target only for a panel-hosted view.
			if (ReferenceEquals(_currentConversation, conv))
			{
				OnConversationViewCloseRequested();
				return;
			}

			if (_currentConversation != null)
			{
				if (_conversationView != null)
				{
					// The original target must be back in the panel before the new view is swapped
					// in, because SwapElements looks up the old element's Panel parent.
					SwapElements(_conversationView, _replaceTarget);
					_conversationView = null;
				}
				// A details window of the previous conversation is closed before the next opens.
				_messageWindowNew?.Close();
			}

			ConversationDetailsView detailsView = new ConversationDetailsView();
			// Assigning null first makes observers see the current conversation go to null and
			// then to conv.
			this.CurrentConversation = null;
			this.CurrentConversation = conv;
			detailsView.DataContext = ResponseViewModel.Create(conv);
			// The view is hosted in place only when the target sits directly in a Panel; otherwise
			// it opens in an owned window.
			if (null != _replaceTarget && _replaceTarget.Parent is Panel)
			{
				detailsView.VerticalAlignment = VerticalAlignment.Stretch;
				detailsView.VerticalContentAlignment = VerticalAlignment.Stretch;
				detailsView.HorizontalContentAlignment = HorizontalAlignment.Stretch;
				_conversationView = detailsView;
				detailsView.IsCloseButtonVisible = true;
				detailsView.CloseRequested += OnConversationViewCloseRequested;

				// stetch with parent
				detailsView.Width = double.NaN;
				SwapElements(_replaceTarget, detailsView);
			}
			else
			{
				_messageWindowNew = new Window();
				_messageWindowNew.Owner = Application.Current.MainWindow;
				_messageWindowNew.Content = detailsView;
				_messageWindowNew.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				_messageWindowNew.SizeToContent = SizeToContent.WidthAndHeight;
				// Closing the window clears both the window field and the current conversation.
				_messageWindowNew.Closed += (object o, EventArgs args) => { this._messageWindowNew = null; this.CurrentConversation = null; };
				DentalGUIHelper.ToolWindowBehavior.SetIsAttached(_messageWindowNew, true);
				if (DentalDB.Config.ApplicationSettings.AutoStyleTextBlock)
				{
					_messageWindowNew.SetResourceReference(Control.ForegroundProperty, "BlackBrush");
				}
				_messageWindowNew.Show();
			}
		}

		private void OnConversationViewCloseRequested()
		{
			// This acts only in panel-hosted mode; a floating window stays open.
			if (null != _replaceTarget && null != _conversationView)
			{
				SwapElements(_conversationView, _replaceTarget);
				_conversationView = null;
				this.CurrentConversation = null;
			}
		}

		private void SwapElements(FrameworkElement oldElement, FrameworkElement newElement)
		{
			// The new element takes the old one's index in the panel. Nothing happens if the old
			// element's parent is not a Panel.
			var panel = oldElement.Parent as Panel;
			if (panel == null) return;
			var index = panel.Children.IndexOf(oldElement);
			panel.Children.Remove(oldElement);
			panel.Children.Insert(index, newElement);
		}

		public static void ShowStatusClickInfoOption(StatusIndicator statusUpdate)
		{
			if (null == statusUpdate)
			{
				return;
			}

			string content = statusUpdate.UserContent;
			// A null indicator or empty content does nothing.
			if (String.IsNullOrEmpty(content))
			{
				return;
			}

			switch (statusUpdate.OpenOnStatusClick)
			{
				case StatusClickInfoOption.ShowNotes:

					DentalConfig.SolverenMessageBox.Show(Application.Current.MainWindow, content, DentalConfig.ConfigBase.Translation["Dentalshare.StatusUpdateNotes"]);
					break;
				case StatusClickInfoOption.HTTPLink:
					if (Regex.IsMatch(content, "^http(s)?://"))
					{
						DentalShareHelper.OpenURL(content);
					}
					else
					{
						DentalConfig.SolverenMessageBox.Show(DentalConfig.ConfigBase.Translation.StringFormat("Dentalshare.LinkNotSecureToOpen", content), DentalConfig.ConfigBase.Translation["Warning"], MessageBoxButton.OK, MessageBoxImage.Information);
					}

					break;
				case StatusClickInfoOption.File:
					string fullFilePath = statusUpdate.GetAttachmentFullFileName();
					if (fullFilePath != null)
					{
						// The extension is lowercased before the membership check. Supported files
						// are started, with failures shown as a notification; other files are
						// opened in the explorer.
						string ext = Path.GetExtension(fullFilePath).ToLowerInvariant();
						var supportedExt = Helper.GetSupportedExtensions();

						if (supportedExt.Contains(ext))
						{
							try
							{
								DentalConfig.Utils.ProcessFactory.Start(fullFilePath);
							}
							catch (Exception ex)
							{
								DentalGUIHelper.SolverenNotification.Show(ex.Message, true);
							}
						}
						else
						{
							DentalConfig.Utils.FileUtil.OpenFileInExplorer(fullFilePath);
						}
					}

					break;
			}
		}

		private void ExecuteShowStatusClickInfoOption(object sender, ExecutedRoutedEventArgs e)
		{
			ShowStatusClickInfoOption(e.Parameter as StatusIndicator);
		}

		private void ExecuteOpenFileInExplorer(object sender, ExecutedRoutedEventArgs e)
		{
			string path = e.Parameter as string;

			// A parameter that is not a string arrives as a null path; if opening fails, the path
			// is included in the warning.
			if (!DentalConfig.Utils.FileUtil.OpenFileInExplorer(path))
			{
				DentalGUIHelper.SolverenNotification.Show(DentalConfig.ConfigBase.Translation.StringFormat("Dentalshare.CouldNotOpenFileAttachment", path), DentalConfig.ConfigBase.Translation["Error"], MessageBoxImage.Warning, true);
			}
		}

		private void OnUploadCompleted(Guid projectId, Guid threadId)
		{
			// Unknown threads are ignored, and a conversation whose receipt has arrived keeps that
			// status.
			if (_threadGuid2Conversation.ContainsKey(threadId))
			{
				var conv = _threadGuid2Conversation[threadId];
				if (conv.UploadStatus != UploadStatus.ReceiptRecieved)
				{
					conv.UploadStatus = UploadStatus.Completed;
				}
			}
		}

		private void OnUploadFailed(Guid projectId, Guid threadId, string reason)
		{
			if (_threadGuid2Conversation.ContainsKey(threadId))
			{
				var conv = _threadGuid2Conversation[threadId];
				if (conv.UploadStatus != UploadStatus.ReceiptRecieved)
				{
					// The reason is stored before the status changes, so observers reacting to the
					// Failed status can already read it.
					conv.UploadFailReason = reason;
					conv.UploadStatus = UploadStatus.Failed;
				}
			}
		}

		private void OnUploadUnknown(Guid projectId, Guid threadId)
		{
			// This follows the same rules as the other upload handlers: unknown threads are
			// ignored, and a received receipt is never overwritten.
			if (_threadGuid2Conversation.ContainsKey(threadId))
			{
				var conv = _threadGuid2Conversation[threadId];
				if (conv.UploadStatus != UploadStatus.ReceiptRecieved)
				{
					conv.UploadStatus = UploadStatus.Unknown;
				}
			}
		}

		private void OnOpenFileDialog(OpenFileDialogMessage msg)
		{
			Forms.OpenFileDialog fd = new Forms.OpenFileDialog();
			fd.Multiselect = msg.AllowMultipleFileSelection;

			// The filter is applied only when non-empty and the initial directory only when
			// non-null; otherwise the dialog keeps its defaults.
			if (!string.IsNullOrEmpty(msg.Filters))
			{
				fd.Filter = msg.Filters;
			}

			if (null != msg.InitialDirectory)
			{
				fd.InitialDirectory = msg.InitialDirectory;
			}

			// Cancelling calls neither callback; the selection flag decides whether the multi-file
			// or the single-file callback runs.
			if (fd.ShowDialog() == Forms.DialogResult.OK)
			{
				if (msg.AllowMultipleFileSelection)
				{
					msg.CallbackMulti(fd.FileNames);
				}
				else
				{
					msg.Callback(fd.FileName);
				}
			}
		}

		private void OnConversationCreationFailed(Conversation conv, Exception ex)
		{
			// Subscribers receive only the exception message, not the exception itself.
			if (null != ConversationCreationFailed)
			{
				ConversationCreationFailed(conv, ex.Message);
			}
		}
	}
}
