using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using DentalConfig;
using DentalGUIHelper;
using DentalShareServiceInterface;

#nullable disable

namespace RenriNex.View;

/// <summary>
/// Interaction logic for QuickResponseCompletionDialog.xaml
/// </summary>
public class QuickResponseCompletionDialog : Window, IComponentConnector
{
  internal ItemsControl statusIndicatorContainer;
  private bool _contentLoaded;

  public QuickResponseCompletionDialog()
  {
    InitializeComponent();
    ToolWindowBehavior.SetIsAttached(this, true);
    statusIndicatorContainer.LayoutUpdated += (s, o) =>
    {
      VisualTreeConfigurator.Walk(statusIndicatorContainer);
    };
    VisualTreeConfigurator.Walk(this);
    Title = RenriNex.Utils.Helper.AppendPrototypeWarningToTitleStringIfRequired(Title);
    if (DentalDB.Config.ApplicationSettings.AutoStyleTextBlock)
      this.SetResourceReference(Control.ForegroundProperty, "BlackBrush");
  }

  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  public void InitializeComponent()
  {
    if (_contentLoaded)
      return;
    _contentLoaded = true;
    Application.LoadComponent(this, new Uri("/RenriNex;component/view/quickresponsecompletiondialog.xaml", UriKind.Relative));
  }

  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  internal Delegate _CreateDelegate(Type delegateType, string handler)
  {
    return Delegate.CreateDelegate(delegateType, this, handler);
  }

  [GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
  [DebuggerNonUserCode]
  [EditorBrowsable(EditorBrowsableState.Never)]
  void IComponentConnector.Connect(int connectionId, object target)
  {
    if (connectionId == 1)
    {
      statusIndicatorContainer = (ItemsControl) target;
      return;
    }
    _contentLoaded = true;
  }
}
