/*
 * Runs a modal dialog that first shows a login form. Once the DentalShareHelper singleton reports
 * a successful login, it swaps in a FileSelectionControl and resizes from the fixed login size to
 * a configured upload size. ShowFileFilterSelectionDialog creates the window and blocks on
 * ShowDialog. If ApplyFileSelection closed it with a true result, it packs the helper's
 * credentials and the chosen recipient, service and files into an UploadInfo. Login and Logout
 * switch between the two modes, with the helper's LoginFinished event completing each login, and
 * SignIn submits account sign-ups and maps their numeric result codes to translation keys. CloseMe
 * marks the window as closing so that late login results are ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.CodeDom.Compiler;
using System.Windows.Markup;
using RenriNex.Model;
using RenriNex.ViewModels;
using DentalConfig;
using DentalConfig.FileFilters;
using DentalGUIHelper;
using DentalShareConnector;
using DentalShareServiceInterface;

#nullable disable

namespace RenriNex.View;

/// <summary>
/// Interaction logic for UploadWindow.xaml
/// </summary>
public partial class UploadWindow : Window, IUploadInfoController, INotifyPropertyChanged, IComponentConnector
{
  /// <summary>
  /// Maps non-zero results of SignupNewUser to translation keys; SignIn falls back to
  /// "Dentalshare.UnknownCode" for any code not listed, for example 13.
  /// </summary>
  private static Dictionary<int, string> _signupErrorCodeToMessage = new Dictionary<int, string>()
  {
    {
      1,
      "Dentalshare.ConnectionError"
    },
    {
      2,
      "Dentalshare.UnknownGroup"
    },
    {
      3,
      "Dentalshare.SignupForGroupProhibited"
    },
    {
      4,
      "Dentalshare.LoginInUse"
    },
    {
      5,
      "Dentalshare.Password2Weak"
    },
    {
      6,
      "Dentalshare.IllegalMiscData"
    },
    {
      7,
      "Dentalshare.MiscProblems"
    },
    {
      8,
      "Dentalshare.InvalidDongleId"
    },
    {
      9,
      "Dentalshare.GroupDongleMismatch"
    },
    {
      10,
      "Dentalshare.InvalidDongleMaintenanceContract"
    },
    {
      11,
      "Dentalshare.InvalidUsername"
    },
    {
      12,
      "Dentalshare.InvalidEmail"
    }
  };
  /// <summary>
  /// Fixed size of the login form, used both for the window and for RootContainer.
  /// </summary>
  private readonly Size LoginModeSize = new Size(530.0, 650.0);
  /// <summary>
  /// Read from application settings when each window is constructed, so a settings change applies
  /// only to windows created afterwards.
  /// </summary>
  private Size UploadModeSize = new Size(DentalDB.Config.ApplicationSettings.DentalShareUploadWindowWidth, DentalDB.Config.ApplicationSettings.DentalShareUploadWindowHeight);
  private string _domain2Use;
  private MainLoginViewModel _mainLoginViewModel;
  private FileSelectionControl _fileSelectionControl;
  /// <summary>
  /// Set by CloseMe before the window closes, so a LoginFinished callback arriving afterwards
  /// returns at once instead of touching the closing window.
  /// </summary>
  private volatile bool _isClosing;

  /// <summary>
  /// Only reached through the public constructor, which adds the file selection control and the
  /// Closing handler that depends on it.
  /// </summary>
  private UploadWindow()
  {
    this.InitializeComponent();
    // The window is its own binding source, so XAML bindings resolve against its properties; this
    // is why MainLoginViewModel raises PropertyChanged.
    this.DataContext = this;
    this._domain2Use = DentalShareHelper.Instance.Domain;
    DentalShareHelper.Instance.LoginFinished += new LoginFinishedHandler(this.DentalShareHelper_LoginFinished);
    // However the window closes, the long-lived helper must not keep it.
    this.Closed += (s, e) => DentalShareHelper.Instance.LoginFinished -= new LoginFinishedHandler(this.DentalShareHelper_LoginFinished);
    this.MainLoginViewModel = new MainLoginViewModel();
    // The Title set in XAML is used as a translation key and replaced by its translated text
    // before the prototype suffix may be appended below.
    this.Title = ConfigBase.Translation[this.Title];
    VisualTreeConfigurator.Walk(this);
    if (DentalDB.Config.ApplicationSettings.AutoStyleTextBlock)
      this.SetResourceReference(Control.ForegroundProperty, "BlackBrush");
    // RootContainer carries the size that AnimateWindowSize later changes; the window itself is
    // sized by the public constructor.
    this.RootContainer.Width = this.LoginModeSize.Width;
    this.RootContainer.Height = this.LoginModeSize.Height;
    this.Title = RenriNex.Utils.Helper.AppendPrototypeWarningToTitleStringIfRequired(this.Title);
  }

  public string Domain => this._domain2Use;

  public string BaseDir { get; private set; }

  public string UsernamePreselection { get; private set; }

  public string WorkparamsHash { get; private set; }

  public string ProjectId { get; set; }

  public UploadWindow(
    string usernamePreselection,
    string workparamsHash,
    string baseDir,
    string projectId)
    : this()
  {
    this.BaseDir = baseDir;
    this.ProjectId = projectId;
    this.UsernamePreselection = usernamePreselection;
    this.WorkparamsHash = workparamsHash;
    // Created up front and kept for the window's lifetime; LoginFinished places it in the content
    // container and Logout removes it again.
    this._fileSelectionControl = new FileSelectionControl(this, DentalShareHelper.Instance.Settings.CopyRules);
    this.Width = this.LoginModeSize.Width;
    this.Height = this.LoginModeSize.Height;
    this.Closing += new CancelEventHandler(this.UploadWindow_Closing);
  }

  /// <summary>
  /// Refuses to close while the file control is still processing files, and tells the user why;
  /// this also applies to closes started by CloseMe.
  /// </summary>
  private void UploadWindow_Closing(object sender, CancelEventArgs e)
  {
    if (!this._fileSelectionControl.IsFileProcessingInProgress)
      return;
    ExoNotification.Show("Dentalshare.FilePreprocessingIn.WindowCloseInfo", "Dentalshare.FilePreprocessingIn.WindowCloseInfo.Title", MessageBoxImage.Asterisk, true);
    e.Cancel = true;
  }

  public event PropertyChangedEventHandler PropertyChanged;

  public MainLoginViewModel MainLoginViewModel
  {
    get => this._mainLoginViewModel;
    private set
    {
      this._mainLoginViewModel = value;
      this.RaisePropertyChanged(nameof (MainLoginViewModel));
    }
  }

  protected void RaisePropertyChanged(string propertyName)
  {
    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }

  /// <summary>
  /// Completes a Login call: a null exception means success, and anything else means failure.
  /// </summary>
  private void DentalShareHelper_LoginFinished(Exception ex)
  {
    if (this._isClosing)
      return;
    // Re-enables the content that Login disabled, after success and failure alike.
    this.ccContentContainer.IsEnabled = true;
    // The login form stays visible only after a failure; on success it is hidden so the file
    // selection can take its place.
    this.loginControl.Visibility = ex != null ? Visibility.Visible : Visibility.Hidden;
    if (ex != null)
    {
      // A security configuration failure ends the dialog with a false result; before that, the
      // online troubleshooting page is opened if MultiMessageBox returns 0.
      if (ex is DBDentalShareWindowsSecurityConfigurationException)
      {
        if (MultiMessageBox.Show("DentalShare.SecurityConfigurationProblem", new string[2]
        {
          "DentalShare.SecurityConfigurationProblem.Yes",
          "DentalShare.SecurityConfigurationProblem.No"
        }) == 0)
          UploadWindow.OpenURL($"{Config.ApplicationSettings.OnlineHelpURLPrefix}{ConfigBase.Translation["DentalshareTroubleshooting"]}{Config.ApplicationSettings.OnlineHelpURLPostfix}");
        this.CloseMe(false);
        return;
      }
      // Any other failure puts the window back to its normal state and the fixed login size, with
      // the content aligned to the top, so the form can be used again.
      this.WindowState = WindowState.Normal;
      this.SizeToContent = SizeToContent.Manual;
      this.Width = this.LoginModeSize.Width;
      this.Height = this.LoginModeSize.Height;
      this.ccContentContainer.VerticalAlignment = VerticalAlignment.Top;
      this.ccContentContainer.VerticalContentAlignment = VerticalAlignment.Top;
    }
    else
    {
      this.ccContentContainer.VerticalAlignment = VerticalAlignment.Stretch;
      this.ccContentContainer.VerticalContentAlignment = VerticalAlignment.Stretch;
      this.DentalShareLogo.Visibility = Visibility.Hidden;
      // On success the window shows the file selection and grows to UploadModeSize, and only then
      // is the control activated.
      this.ccContentContainer.Content = this._fileSelectionControl;
      this.AnimateWindowSize(this.UploadModeSize.Width, this.UploadModeSize.Height);
      this._fileSelectionControl.Activate();
    }
  }

  /// <summary>
  /// Resizes by letting the window follow RootContainer. The window's own size is zeroed and
  /// SizeToContent takes over, then RootContainer is set or animated to the target. Left and top
  /// move by half the size change to keep the window centred, clamped at 0. Example: with left 400,
  /// current width 530 and new width 1000, left becomes 400 - 470 / 2 = 165; with left 100 it would
  /// be -135 and is clamped to 0.
  /// </summary>
  private void AnimateWindowSize(double newWidth, double newHeight)
  {
    this.Width = 0.0;
    this.Height = 0.0;
    this.SizeToContent = SizeToContent.WidthAndHeight;
    double left = this.Left;
    double top = this.Top;
    // These are the sizes before the change, read before any new size is applied.
    double actualWidth = this.RootContainer.ActualWidth;
    double actualHeight = this.RootContainer.ActualHeight;
    double newLeft = Math.Max(0.0, left - (newWidth - actualWidth) / 2.0);
    double newTop = Math.Max(0.0, top - (newHeight - actualHeight) / 2.0);
    // Without animation the new size and position are applied at once, including the move when the
    // window shrinks.
    if (!DentalDB.Config.ApplicationSettings.DentalShareAnimateUploadWindow)
    {
      this.RootContainer.Width = newWidth;
      this.RootContainer.Height = newHeight;
      this.Left = newLeft;
      this.Top = newTop;
    }
    else
    {
      Storyboard sizeStoryboard = new Storyboard();
      DoubleAnimation animation = new DoubleAnimation(newWidth, new Duration(TimeSpan.FromMilliseconds(200.0)));
      sizeStoryboard.Children.Add(animation);
      Storyboard.SetTargetProperty(animation, new PropertyPath("Width", new object[0]));
      Storyboard.SetTarget(animation, this.RootContainer);
      animation = new DoubleAnimation(newHeight, new Duration(TimeSpan.FromMilliseconds(200.0)));
      sizeStoryboard.Children.Add(animation);
      Storyboard.SetTargetProperty(animation, new PropertyPath("Height", new object[0]));
      Storyboard.SetTarget(animation, this.RootContainer);
      sizeStoryboard.Begin();
      Storyboard positionStoryboard = new Storyboard();
      // In the animated path the position moves, over 100 ms, only along a dimension that grows;
      // when the window shrinks it keeps its left and top.
      if (actualWidth < newWidth)
      {
        animation = new DoubleAnimation(newLeft, new Duration(TimeSpan.FromMilliseconds(100.0)));
        positionStoryboard.Children.Add(animation);
        Storyboard.SetTargetProperty(animation, new PropertyPath("Left", new object[0]));
        Storyboard.SetTarget(animation, this);
      }
      if (actualHeight < newHeight)
      {
        animation = new DoubleAnimation(newTop, new Duration(TimeSpan.FromMilliseconds(100.0)));
        positionStoryboard.Children.Add(animation);
        Storyboard.SetTargetProperty(animation, new PropertyPath("Top", new object[0]));
        Storyboard.SetTarget(animation, this);
      }
      positionStoryboard.Begin();
    }
  }

  /// <summary>
  /// Only resets the window size; it does not change which control is visible.
  /// </summary>
  public void ShowLoginForm()
  {
    this.Width = this.LoginModeSize.Width;
    this.Height = this.LoginModeSize.Height;
  }

  /// <summary>
  /// Reverses a successful login: the helper logs out, the login form returns, the file control
  /// leaves the container and the window shrinks back to LoginModeSize.
  /// </summary>
  public void Logout()
  {
    this.DentalShareLogo.Visibility = Visibility.Visible;
    DentalShareHelper.Instance.Logout();
    this.loginControl.Visibility = Visibility.Visible;
    this.ccContentContainer.Content = null;
    this.ccContentContainer.VerticalAlignment = VerticalAlignment.Bottom;
    this.ccContentContainer.VerticalContentAlignment = VerticalAlignment.Bottom;
    this.AnimateWindowSize(this.LoginModeSize.Width, this.LoginModeSize.Height);
  }

  /// <summary>
  /// Disables the content until DentalShareHelper_LoginFinished re-enables it, so the form is inert
  /// while the login runs.
  /// </summary>
  public void Login()
  {
    this.ccContentContainer.IsEnabled = false;
    this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    DentalShareHelper.Instance.Login();
  }

  private void CenterMe()
  {
    Rect workArea = SystemParameters.WorkArea;
    this.Left = (workArea.Width - this.Width) / 2.0 + workArea.Left;
    this.Top = (workArea.Height - this.Height) / 2.0 + workArea.Top;
  }

  private static bool MayBeASecurityConfigurationProblem(Exception ex)
  {
    Type type = typeof (EndpointNotFoundException);
    while (ex != null)
    {
      if (ex.GetType() == type)
        return true;
      ex = ex.InnerException;
    }
    return false;
  }

  /// <summary>
  /// Registers a new account from the form's fields plus the dongle's extended serial and the
  /// current domain.
  /// </summary>
  public void SignIn(RegistrationInfo regInfo)
  {
    string extendedSerial = Config.ApplicationSettings.DongleExtendedSerial;
    // With no extended serial configured, no request is sent and nothing is shown to the user.
    if (string.IsNullOrEmpty(extendedSerial))
      return;
    SignupInformation info = new SignupInformation(this._domain2Use, regInfo.Username, regInfo.Password, regInfo.Name, extendedSerial, regInfo.Homepage, (string) null, regInfo.Email, regInfo.Description);
    int code = DentalShareHelper.Instance.DentalShareConnector.SignupNewUser(info);
    // 0 counts as success. Any other code is looked up in _signupErrorCodeToMessage and formatted
    // with the domain and the code, and the window stays open.
    if (code != 0)
    {
      string message;
      ExoMessageBox.Show(ConfigBase.Translation.StringFormat(_signupErrorCodeToMessage.TryGetValue(code, out message) ? message : "Dentalshare.UnknownCode", this._domain2Use, code), string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
      return;
    }
    // After a successful sign-up the dialog closes with a false result, so
    // ShowFileFilterSelectionDialog returns null.
    ExoMessageBox.Show(ConfigBase.Translation["DentalShare.Registration.RegistrationSucceeded"], string.Empty, MessageBoxButton.OK, MessageBoxImage.Asterisk);
    this.CloseMe(false);
  }

  public void ShowRegistrationForm()
  {
  }

  /// <summary>
  /// Shows the window modally over the application's main window and returns an UploadInfo only
  /// when the dialog result is true; a false or null result gives null.
  /// </summary>
  public static UploadInfo ShowFileFilterSelectionDialog(
    string userNamePreselection,
    string workparamsHash,
    string baseDir,
    string projectId,
    out UploadWindow instance)
  {
    UploadWindow dialog = new UploadWindow(userNamePreselection, workparamsHash, baseDir, projectId);
    dialog.Owner = Application.Current.MainWindow;
    dialog.ShowInTaskbar = false;
    try
    {
      instance = dialog;
      bool? dialogResult = dialog.ShowDialog();
      // Username and Password come from the helper's current login, not from the window; the other
      // fields were set by ApplyFileSelection.
      return !dialogResult.GetValueOrDefault() ? null : new UploadInfo(DentalShareHelper.Instance.Username, DentalShareHelper.Instance.Password, dialog.SelectedRecipient, dialog.RequestedService, dialog.SelectedFiles);
    }
    finally
    {
      // Closes the window again after ShowDialog returns or throws, and swallows any exception
      // from that Close so it cannot replace the result or the original exception.
      if (dialog != null)
      {
        try
        {
          dialog.Close();
        }
        catch (Exception)
        {
        }
      }
    }
  }

  public ServiceInfo RequestedService { get; private set; }

  /// <summary>
  /// Receives the file control's outcome; the logo is shown again before either branch closes the
  /// window.
  /// </summary>
  public void ApplyFileSelection(
    IEnumerable<string> filesSelected,
    string recipientName,
    ServiceInfo requestedService)
  {
    this.DentalShareLogo.Visibility = Visibility.Visible;
    // canceled
    if (filesSelected == null || !filesSelected.Any())
    {
      this.CloseMe(false);
      return;
    }
    // These values are stored before CloseMe, so they are in place when ShowDialog returns and the
    // UploadInfo is built.
    this.RequestedService = requestedService;
    this.SelectedRecipient = recipientName;
    this.SelectedFiles = filesSelected;
    this.CloseMe(true);
  }

  public IEnumerable<string> SelectedFiles { get; private set; }

  private void CloseMe(bool dialogResult)
  {
    // Marks the window as closing and drops the LoginFinished subscription before DialogResult is
    // set, so no login callback runs against a window that is being closed.
    this._isClosing = true;
    DentalShareHelper.Instance.LoginFinished -= new LoginFinishedHandler(this.DentalShareHelper_LoginFinished);
    this.DialogResult = dialogResult;
    this.Close();
  }

  public void FindoutMore() => DentalShareHelper.Instance.FindoutMore();

  public void ForgotPassword() => DentalShareHelper.Instance.ForgotPassword();

  public string SelectedRecipient { get; private set; }

  public void OpenDentalShareWithCurrentGroup()
  {
    DentalShareHelper.Instance.OpenDentalShareWithCurrentGroup();
  }

  /// <summary>
  /// Forwards the address unchanged to DentalShareHelper.OpenURL.
  /// </summary>
  public static void OpenURL(string url) => DentalShareHelper.OpenURL(url);
}
