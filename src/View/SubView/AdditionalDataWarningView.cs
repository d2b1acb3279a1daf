using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DentalConfig;
using DentalGUIHelper;

#nullable disable

namespace RenriNex.View.SubView;

/// <summary>
/// Interaction logic for AdditionalDataWarningView.xaml
/// </summary>
public class AdditionalDataWarningView : UserControl, IComponentConnector
{
  private bool _contentLoaded;

  public AdditionalDataWarningView()
  {
    InitializeComponent();
  }
  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  public void InitializeComponent()
  {
    if (this._contentLoaded)
      return;
    this._contentLoaded = true;
    Application.LoadComponent((object) this, new Uri("/RenriNex;component/view/subview/additionaldatawarningview.xaml", UriKind.Relative));
  }

  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  [EditorBrowsable(EditorBrowsableState.Never)]
  void IComponentConnector.Connect(int connectionId, object target) => this._contentLoaded = true;
}
