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
		// Only a LoginViewModel already set as DataContext at this point is hooked. A DataContext
		// set later is never subscribed.
		this._model = DataContext as RenriNex.ViewModels.LoginViewModel;
		if (_model != null)
		{
			_model.ShowMessage += DoShowMessage;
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
