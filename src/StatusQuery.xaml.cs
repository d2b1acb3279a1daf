using RenriNex.Model;
using DentalConfig.Utils;
using DentalDB;
using DentalGUIHelper;
using System.Collections.Generic;
using System.Windows;

namespace RenriNex;

/// <summary>
///  Dialog for confirming upload/resending/reupload of files / forms
/// </summary>
public partial class StatusQuery : Window
{
    private FileUploadStatusInfoContainer uploadStatusInfos;

    public bool ReuploadUploadedFiles
    {
        // An unchecked or indeterminate box counts as false.
        get => cbReuploadAgain.IsChecked.GetValueOrDefault();
    }

    public StatusQuery(FileUploadStatusInfoContainer uploadInfos)
    {
        InitializeComponent();
        DentalConfig.VisualTreeConfigurator.Walk(this);
    
        Title = DentalConfig.ConfigBase.Translation[Title];
        uploadStatusInfos = uploadInfos;
        lv.ItemsSource = uploadStatusInfos.GetUploadInfos();
        // The rows are generated after the walk above; walking again on layout reaches them too.
        lv.LayoutUpdated += (s, o) => DentalConfig.VisualTreeConfigurator.Walk(lv);

        if (Config.ApplicationSettings.AutoStyleTextBlock)
        {
            SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "BlackBrush");
        }
    }

    private void bOk_Click(object sender, RoutedEventArgs e)
    {
        CloseMe(true);
    }

    private void CloseMe(bool dialogResult)
    {
        DialogResult = dialogResult;
        Close();
    }

    /// <summary>
    /// Returns true only when OK is hidden and reupload is checked. That way the reupload choice
    /// still counts when Cancel is the only button shown.
    /// </summary>
    private void bCancel_Click(object sender, RoutedEventArgs e)
    {
        // the ok button has been hidden

        CloseMe(this.bOk.Visibility != Visibility.Visible && cbReuploadAgain.IsChecked.GetValueOrDefault());
       
    }

    private void cbSelected_Checked(object sender, RoutedEventArgs e)
    {
        // Any checked row enables OK.
        this.bOk.IsEnabled = true;
    }

    private void cbSelected_Unchecked(object sender, RoutedEventArgs e)
    {
        this.bOk.IsEnabled = false;
        // Written here too, so AnySelected does not depend on when the binding updates the row.
        ((FileUploadStatusInfo)((FrameworkElement)sender).DataContext).selected = false;
        // Re-enabled if any other row is still selected.
        this.bOk.IsEnabled = uploadStatusInfos.AnySelected;
    }
}
