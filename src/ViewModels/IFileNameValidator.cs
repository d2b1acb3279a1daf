using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenriNex.Model;
using RenriNex.Services;
using RenriNex.View;
using DentalShareServiceInterface;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using log4net;

using log4net.Plugin;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Ioc;

namespace RenriNex.ViewModels;

/// <summary>
/// The result goes both to the return value and into the passed StatusIndicatorViewModel, so the
/// model given is written to by the check.
/// </summary>
internal interface IFileNameValidator
{
    /// <summary>
    ///     verifies the given file name with the given verification model and writes the output into the model
    /// </summary>
    public bool IsFilenameValid(StatusIndicatorViewModel model, string filename);
}
