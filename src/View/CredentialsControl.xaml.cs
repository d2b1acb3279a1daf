using System.Windows;
using System.Windows.Controls;
using RenriNex.ViewModels;
using DentalConfig;
using DentalGUIHelper;

namespace RenriNex.View;

/// <summary>
/// Interaction logic for CredentialsControl.xaml
/// </summary>
public partial class CredentialsControl : UserControl
{
	public CredentialsControl()
	{
		InitializeComponent();
		VisualTreeConfigurator.Walk(this);
		// A LoginViewModel already set as DataContext is hooked here; one set later (as
		// DentalShareHelper.ShowLoginDialog does) is hooked in CredentialsControl_DataContextChanged.
		this._model = DataContext as RenriNex.ViewModels.LoginViewModel;
		if (_model != null)
		{
			_model.ShowMessage += DoShowMessage;
			_model.PropertyChanged += Model_PropertyChanged;
		}
		DataContextChanged += CredentialsControl_DataContextChanged;
	}

	private void CredentialsControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (_model != null)
		{
			_model.ShowMessage -= DoShowMessage;
			_model.PropertyChanged -= Model_PropertyChanged;
		}
		_model = DataContext as LoginViewModel;
		if (_model != null)
		{
			_model.ShowMessage += DoShowMessage;
			_model.PropertyChanged += Model_PropertyChanged;
			// A PasswordBox cannot bind: the model's password is shown (again when it changes, as
			// on sign-out), typed ones go back.
			passwordBox.Password = _model.Password ?? string.Empty;
		}
	}

	private void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == "Password" && passwordBox.Password != (_model.Password ?? string.Empty))
		{
			passwordBox.Password = _model.Password ?? string.Empty;
		}
	}

	private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
	{
		if (_model != null)
		{
			_model.Password = passwordBox.Password;
		}
	}

    LoginViewModel _model;

	private void DoShowMessage()
	{
		// Index 0 (the Yes option) opens troubleshooting; any other answer does nothing.
		if (MultiMessageBox.Show("DentalShare.SecurityConfigurationProblem", "DentalShare.SecurityConfigurationProblem.Yes", "DentalShare.SecurityConfigurationProblem.No") == 0)
		{
			this._model.OpenDentalshareTroubleshooting();
		}
	}

}
