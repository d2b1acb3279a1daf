using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.CodeDom.Compiler;
using System.Windows.Markup;
using RenriNex.ViewModels;
using DentalConfig;
using DentalGUIHelper;

#nullable disable

namespace RenriNex.View;

/// <summary>
/// Interaction logic for RegistrationControl.xaml
/// </summary>
public class RegistrationControl : UserControl, IComponentConnector
{
  internal TextBox tbDesiredLogin;
  internal PasswordBox tbPassword;
  internal PasswordBox tbPasswordConfirmation;
  internal TextBox tbEmail;
  internal TextBox tbEmailConfirmation;
  internal TextBox tbName;
  internal TextBox tbDescription;
  internal TextBox tbHomepage;
  private bool _contentLoaded;

  public RegistrationControl()
  {
    this.InitializeComponent();
    VisualTreeConfigurator.Walk((DependencyObject) this);
    this.DataContextChanged += new DependencyPropertyChangedEventHandler(this.RegistrationControl_DataContextChanged);
  }

  private void RegistrationControl_DataContextChanged(
    object sender,
    DependencyPropertyChangedEventArgs e)
  {
    RegistrationViewModel oldValue = e.OldValue as RegistrationViewModel;
    RegistrationViewModel newValue = e.NewValue as RegistrationViewModel;
    if (oldValue != null)
    {
      oldValue.ShowErrorMessage -= new Action<string, string>(this.DoShowErrorMessage);
      oldValue.ShowRegistrationDoneMessage -= new Action<string>(this.DoShowRegistrationDoneMessage);
    }
    if (newValue == null)
      return;
    newValue.ShowErrorMessage += new Action<string, string>(this.DoShowErrorMessage);
    newValue.ShowRegistrationDoneMessage += new Action<string>(this.DoShowRegistrationDoneMessage);
  }

  private void DoShowRegistrationDoneMessage(string obj)
  {
    ExoNotification.Show(obj, string.Empty, MessageBoxImage.Asterisk, true);
  }

  private void DoShowErrorMessage(string message, string title)
  {
    ExoMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
  }

  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  public void InitializeComponent()
  {
    if (this._contentLoaded)
      return;
    this._contentLoaded = true;
    Application.LoadComponent((object) this, new Uri("/RenriNex;component/view/registrationcontrol.xaml", UriKind.Relative));
  }

  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  [EditorBrowsable(EditorBrowsableState.Never)]
  void IComponentConnector.Connect(int connectionId, object target)
  {
    switch (connectionId)
    {
      case 1:
        this.tbDesiredLogin = (TextBox) target;
        break;
      case 2:
        this.tbPassword = (PasswordBox) target;
        break;
      case 3:
        this.tbPasswordConfirmation = (PasswordBox) target;
        break;
      case 4:
        this.tbEmail = (TextBox) target;
        break;
      case 5:
        this.tbEmailConfirmation = (TextBox) target;
        break;
      case 6:
        this.tbName = (TextBox) target;
        break;
      case 7:
        this.tbDescription = (TextBox) target;
        break;
      case 8:
        this.tbHomepage = (TextBox) target;
        break;
      default:
        this._contentLoaded = true;
        break;
    }
  }
}
