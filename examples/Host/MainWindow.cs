using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DentalDB.DataAccess.Model.Treatment;
using RenriNex;
using RenriNex.View;

namespace Host
{
    /// <summary>
    /// One project folder: its name is the project id, its GUID comes from its path.
    /// </summary>
    public class MainWindow : Window
    {
        readonly string _dir;
        readonly string _projectId;
        readonly Guid _projectGuid;
        readonly ConversationView _conversations = new ConversationView();

        public MainWindow(string dir)
        {
            _dir = dir;
            _projectId = Path.GetFileName(dir);
            _projectGuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(dir.ToLowerInvariant())));
            Title = dir;
            Width = 800;
            Height = 600;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(MakeButton("Send files", () => DentalShareUpload.QueueTreatmentForUpload(new Treatment(_projectId, _projectId, _projectGuid), _dir)));
            buttons.Children.Add(MakeButton("Conversations", () => _conversations.DataContext = ConversationManager.Instance.GetConversations(_projectGuid, _dir, _projectId, DentalShareHelper.Instance.UsernameWithDomain)));
            buttons.Children.Add(MakeButton("Sign in", () => DentalShareHelper.Instance.ShowLoginDialog()));

            // The details of a conversation open in place of the list, in the same panel.
            ConversationManager.SetReplaceThisControlWithConversationDetails(_conversations, true);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Top);
            panel.Children.Add(buttons);
            panel.Children.Add(_conversations);
            Content = panel;
        }

        static Button MakeButton(string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += (s, e) => action();
            return button;
        }
    }
}
