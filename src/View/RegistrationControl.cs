/*
 * Hosts the registration form: it copies the two password boxes into a RegistrationViewModel by
 * hand and turns the view model's ShowErrorMessage and ShowRegistrationDoneMessage events into
 * on-screen messages. The subscriptions follow the DataContext. Whenever it changes, the handlers
 * are removed from the old view model and added to the new one.
 */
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
public partial class RegistrationControl : UserControl, IComponentConnector
{
  public RegistrationControl()
  {
    this.InitializeComponent();
    VisualTreeConfigurator.Walk(this);
    // This is hooked after InitializeComponent and the configurator walk, and a DataContext
    // assigned before this line raises no change event, so it would get no handlers.
    this.DataContextChanged += new DependencyPropertyChangedEventHandler(this.RegistrationControl_DataContextChanged);
  }

  private void RegistrationControl_DataContextChanged(
    object sender,
    DependencyPropertyChangedEventArgs e)
  {
    RegistrationViewModel oldValue = e.OldValue as RegistrationViewModel;
    RegistrationViewModel newValue = e.NewValue as RegistrationViewModel;
    // Detaching first means a replaced view model can no longer show messages through this
    // control.
    if (oldValue != null)
    {
      oldValue.ShowErrorMessage -= new Action<string, string>(this.DoShowErrorMessage);
      oldValue.ShowRegistrationDoneMessage -= new Action<string>(this.DoShowRegistrationDoneMessage);
    }
    // A DataContext of any other type, or null, leaves the control with no subscriptions.
    if (newValue == null)
      return;
    newValue.ShowErrorMessage += new Action<string, string>(this.DoShowErrorMessage);
    newValue.ShowRegistrationDoneMessage += new Action<string>(this.DoShowRegistrationDoneMessage);
  }

  private void DoShowRegistrationDoneMessage(string message)
  {
    // Success goes through ExoNotification with no title, while errors below use a message box
    // with the title the view model supplies.
    ExoNotification.Show(message, string.Empty, MessageBoxImage.Asterisk, true);
  }

  private void DoShowErrorMessage(string message, string title)
  {
    ExoMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
  }

  // A PasswordBox cannot bind, so each change is handed to the view model here.
  private void tbPassword_PasswordChanged(object sender, RoutedEventArgs e)
  {
    // If the DataContext is not yet a RegistrationViewModel, the typed value is stored nowhere and
    // is not replayed later.
    if (this.DataContext is RegistrationViewModel model)
      model.Password = this.tbPassword.Password;
  }

  private void tbPasswordConfirmation_PasswordChanged(object sender, RoutedEventArgs e)
  {
    if (this.DataContext is RegistrationViewModel model)
      model.PasswordConfirmation = this.tbPasswordConfirmation.Password;
  }
}
