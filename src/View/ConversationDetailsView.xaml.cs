/*
 * Code-behind for a conversation details control that applies VisualTreeConfigurator to itself on
 * Loaded and to the attachment and history item lists on every layout update. In internal or
 * prototype builds it wraps its own content in a prototype overlay. Its close button raises
 * CloseRequested for the host to handle. Hyperlinks open only when absolute and https, or http
 * where settings allow, and any other link shows a warning instead. Mouse-wheel input over the
 * file filter area is handed on to the attachments scroll viewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DentalConfig;
using DentalConfig.Utils;
using DentalDB;
using RenriNex.ViewModels;

#nullable enable

namespace RenriNex.View;

/// <summary>
/// Interaction logic for ConversationDetailsView.xaml
/// </summary>
public partial class ConversationDetailsView : UserControl
{
    /// <summary>
    /// Setting false collapses the button, so it takes no layout space; the getter reports true
    /// only for Visible.
    /// </summary>
    public bool IsCloseButtonVisible
    {
        get
        {
            return this.button.Visibility == Visibility.Visible;
        }
        set
        {
            this.button.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public event Action? CloseRequested;

    public ConversationDetailsView()
    {
        InitializeComponent();
        Loaded += (o,e) =>
        {
            VisualTreeConfigurator.Walk(this);
        };

        // Item rows are generated after Loaded, so each layout pass walks the list again to reach
        // rows added since.
        icFileAttachments.LayoutUpdated += (s, o) =>
        {
            VisualTreeConfigurator.Walk(icFileAttachments);
        };

        icHistory.LayoutUpdated += (s, o) =>
        {
            VisualTreeConfigurator.Walk(icHistory);
        };

        if(Config.ApplicationSettings.IsInternalOrPrototypeVersion || (Config.ApplicationSettings.IsDentalSharePrototypeRelease ?? false))
        {
            // The original content is detached from this control before going into the overlay,
            // because a WPF element can have only one logical parent.
            var originalContent = Content;

            // Wrap our real content so that the prototype overlay is shown above it
            PrototypeOverlayContentControl overlayControl = new PrototypeOverlayContentControl();
            Content = null;
            Content = overlayControl;
            overlayControl.Content = originalContent;
        }
    }

    private void Button_Click(object o, EventArgs e)
    {
        CloseRequested?.Invoke();
    }

    private void Hyperlink_MouseLeftButtonDown(object sender, System.Windows.Input.MouseEventArgs e)
    {

        Uri? uri = ((Hyperlink)sender).NavigateUri;
        // A null or relative uri fails the first checks and goes to the warning; an http link
        // opens only when DentalShareAllowOpeningNonHttpsLinks is on, while mailto always warns.
        if (    uri != null && uri.IsAbsoluteUri && 
                (   Uri.UriSchemeHttps.Equals( uri.Scheme , StringComparison.OrdinalIgnoreCase ) ||
                    (   Config.ApplicationSettings.DentalShareAllowOpeningNonHttpsLinks && 
                        Uri.UriSchemeHttp.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase) 
                    )
                )
            )
        {        
            DentalConfig.Utils.ProcessFactory.Start(uri.ToString());
        }
        else
        {
            SolverenMessageBox.Show(ConfigBase.Translation.StringFormat("Dentalshare.LinkNotSecureToOpen",uri),ConfigBase.Translation["Warning"],icon:System.Windows.MessageBoxImage.Information);
        }
    }

    private void FileFiltersBorder_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // The original event is marked handled so the border does not consume it, and a copy with
        // the same delta is raised on svAttachments so the wheel scrolls the attachments.
        e.Handled = true;
        var eventArg = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
        eventArg.RoutedEvent = MouseWheelEvent;
        svAttachments.RaiseEvent(eventArg);
    }
}
