using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Markup;
using DentalConfig;

#nullable disable

namespace RenriNex.View;

/// <summary>
/// Interaction logic for MainLoginView.xaml
/// </summary>
public class MainLoginView : UserControl, IComponentConnector
{
  private bool _contentLoaded;

  public MainLoginView()
  {
    InitializeComponent();
  }

  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  public void InitializeComponent()
  {
    if (_contentLoaded)
      return;
    _contentLoaded = true;
    Application.LoadComponent(this, new Uri("/RenriNex;component/view/mainloginview.xaml", UriKind.Relative));
  }

  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  [EditorBrowsable(EditorBrowsableState.Never)]
  void IComponentConnector.Connect(int connectionId, object target) => _contentLoaded = true;
}
