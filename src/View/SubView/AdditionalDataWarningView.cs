/*
 * Code-behind for a view whose content lies entirely in its XAML; the constructor only loads that
 * markup and, unlike the other views here, does not run VisualTreeConfigurator.Walk.
 */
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
public partial class AdditionalDataWarningView : UserControl, IComponentConnector
{
  public AdditionalDataWarningView()
  {
    InitializeComponent();
  }
}
