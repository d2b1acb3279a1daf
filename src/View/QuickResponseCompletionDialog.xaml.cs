/*
 * Sets up a WPF window: the constructor loads the XAML content, walks its visual tree, marks the
 * title and may bind the foreground to a brush resource; a click handler writes a chosen file path
 * into a status indicator's view model.
 */
using System.Windows;
using RenriNex.Utils;
using RenriNex.ViewModels;
using DentalConfig;
using DentalDB;
using DentalGUIHelper;

namespace RenriNex.View;

public partial class QuickResponseCompletionDialog : Window
{
    public QuickResponseCompletionDialog() {
        InitializeComponent();

        ToolWindowBehavior.SetIsAttached(this, true);
        // Walks again after every layout pass, so elements added after construction are covered
        // too.
        statusIndicatorContainer.LayoutUpdated += (s, o) => VisualTreeConfigurator.Walk(statusIndicatorContainer);

        VisualTreeConfigurator.Walk(this);

        Title = Helper.AppendPrototypeWarningToTitleStringIfRequired(Title);

        if (DentalDB.Config.ApplicationSettings.AutoStyleTextBlock) {
            // A resource reference follows later changes to "BlackBrush".
            SetResourceReference(ForegroundProperty, "BlackBrush");
        }
    }

    /// <summary>
    /// The file template's button: the chosen path becomes the indicator's content.
    /// </summary>
    private void bSelectFile_Click(object sender, RoutedEventArgs e)
    {
        var model = ((FrameworkElement)sender).DataContext as StatusIndicatorViewModel;
        var dialog = new Microsoft.Win32.OpenFileDialog();
        // If the DataContext isn't a StatusIndicatorViewModel, no dialog opens; cancelling leaves
        // Content unchanged.
        if (model != null && dialog.ShowDialog(this) == true)
        {
            model.Content = dialog.FileName;
        }
    }
}
