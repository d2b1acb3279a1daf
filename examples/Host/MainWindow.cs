/*
 * Builds a window for one project folder and drives RenriNex from it: its buttons send the folder,
 * load the conversation list, send receipt confirmations and open sign-in. The constructor derives
 * the project id and GUID once, and every RenriNex call reuses them so that all calls name the
 * same project. The title shows the folder and its last conversation status. It is refreshed on
 * start, after each list load, and whenever the status event fires for this GUID. Closing the
 * window unsubscribes that event and releases the conversation manager's watch on the GUID.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DentalDB.DataAccess.Model.Treatment;
using RenriNex;
using RenriNex.Model;
using RenriNex.View;
using RenriNex.ViewModels;

namespace Host
{
    /// <summary>
    /// One project folder: its name is the project id, and its GUID comes from the id, so that
    /// both stations' folders of one project agree. The sender is the DentalShare user a received
    /// project came from (null for one's own project).
    /// </summary>
    public class MainWindow : Window
    {
        readonly string _dir;
        readonly string _projectId;
        readonly Guid _projectGuid;
        readonly string _sender;
        readonly ConversationView _conversations = new ConversationView();

        public MainWindow(string dir, string sender)
        {
            _dir = dir;
            _projectId = Path.GetFileName(dir);
            // MD5 gives exactly 16 bytes, the size a Guid takes. Lower-casing first makes folders
            // named "Case1" and "case1" map to the same GUID.
            _projectGuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(_projectId.ToLowerInvariant())));
            _sender = sender;
            Width = 800;
            Height = 600;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(MakeButton("Send files", SendFiles));
            buttons.Children.Add(MakeButton("Conversations", () =>
            {
                // Each click fetches a new collection and makes it the view's DataContext,
                // replacing the list shown before.
                _conversations.DataContext = Conversations();
                ShowLastStatus();
            }));
            buttons.Children.Add(MakeButton("Confirm receipt", ConfirmReceipt));
            buttons.Children.Add(MakeButton("Sign in", () => DentalShareHelper.Instance.ShowLoginDialog()));

            // The details of a conversation open in place of the list, in the same panel.
            ConversationManager.SetReplaceThisControlWithConversationDetails(_conversations, true);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Top);
            panel.Children.Add(buttons);
            panel.Children.Add(_conversations);
            Content = panel;

            ShowLastStatus();
            // The handler refers to this window, so it is removed again on Closed; otherwise the
            // helper's static Instance would keep the closed window alive and keep updating its
            // title.
            DentalShareHelper.Instance.ProjectStatusUpdated += OnProjectStatusUpdated;
            Closed += (s, e) =>
            {
                DentalShareHelper.Instance.ProjectStatusUpdated -= OnProjectStatusUpdated;
                ConversationManager.Instance.ReleaseProjectWatch(_projectGuid);
            };
        }

        ObservableCollection<ConversationViewModel> Conversations()
        {
            return ConversationManager.Instance.GetConversations(_projectGuid, _dir, _projectId, _sender);
        }

        void SendFiles()
        {
            // When this check returns true, nothing is queued. Otherwise the treatment is built
            // with the project id both as its folder name and as its id.
            if (DentalShareUpload.CheckDentalShareUploadVersionIsRunning())
                return;
            DentalShareUpload.QueueTreatmentForUpload(new Treatment(_projectId, _projectId, _projectGuid), _dir);
        }

        /// <summary>
        /// Answers each received conversation with the process steps of its service.
        /// </summary>
        void ConfirmReceipt()
        {
            // Conversations this station owns are skipped. Each remaining one gets its own
            // confirmation, with its own thread, project GUID, recipient and requested service.
            foreach (Conversation conversation in Conversations().Select(c => c.Model).Where(c => !c.IsOwner))
                DentalShareHelper.Instance.SendConfirmationReceiptWithProcessSteps(_dir, _projectId, conversation.ThreadGuid,
                    conversation.ProjectGuid, conversation.Recipient, conversation.RequestedService);
        }

        void OnProjectStatusUpdated(Guid projectGuid, string statusInfoId)
        {
            // Events for other projects are ignored. BeginInvoke queues the title update on the
            // window's UI thread, so the event may be raised off it.
            if (projectGuid == _projectGuid)
                Dispatcher.BeginInvoke(ShowLastStatus);
        }

        void ShowLastStatus()
        {
            string status = ConversationManager.Instance.GetLastConversationStatus(_dir);
            // A null status leaves only the folder path, e.g. "C:\Cases\Case1". Otherwise the
            // translated status is appended after " - ".
            Title = status == null ? _dir : _dir + " - " + DentalShareHelper.GetTranslationFromStatusInfo(status);
        }

        static Button MakeButton(string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += (s, e) => action();
            return button;
        }
    }
}
