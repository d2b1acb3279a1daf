// Stand-in for the host program's DentalConfig library: its configuration base (translations,
// colours, icons, settings), OpResult, message boxes and the visual-tree styler; also the host's
// welnodor serializer attribute and the BizzySpinner that CredentialsControl.xaml wants in this
// assembly. Only the members RenriNex calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DentalConfig.Utils;

namespace DentalConfig
{
    /// <summary>
    /// The host's configuration; RenriNex.Config derives from it and hides ApplicationSettings.
    /// </summary>
    public class ConfigBase
    {
        public static TranslationTable Translation { get; } = new TranslationTable();

        // Made on each use, so that reading the translations loads no WPF type.
        public static ColorTable ColorParams => new ColorTable();

        public static IconTable Icon => new IconTable();

        /// <summary>
        /// The settings read through ConfigBase itself. RenriNex.Config keeps its own object, so a
        /// host that wants one object for both assigns it here too.
        /// </summary>
        public static ApplicationSettingsProviderBase ApplicationSettings { get; set; } = new ApplicationSettingsProviderBase();

        /// <summary>
        /// A path inside baseDir comes back relative to it ("sub\\dir"); baseDir itself and paths
        /// outside it come back unchanged.
        /// </summary>
        public static string MakePathRelativeToOrReturnOriginal(string path, string baseDir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(baseDir))
                return path;
            string root = baseDir.TrimEnd('\\', '/');
            if (path.Length > root.Length + 1 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (path[root.Length] == '\\' || path[root.Length] == '/'))
            {
                return path.Substring(root.Length + 1);
            }
            return path;
        }
    }

    /// <summary>
    /// The host's translation table: empty unless the host fills Texts, so a key stands for itself.
    /// </summary>
    public class TranslationTable
    {
        public IDictionary<string, string> Texts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string this[string key]
        {
            get
            {
                string text = key;
                TryTranslate(key, ref text);
                return text;
            }
        }

        public bool TryTranslate(string key, ref string value)
        {
            if (key != null && Texts.TryGetValue(key, out string text))
            {
                value = text;
                return true;
            }
            return false;
        }

        /// <summary>Formats the translation; an untranslated key is followed by the arguments.</summary>
        public string StringFormat(string key, params object[] args)
        {
            string text = null;
            if (!TryTranslate(key, ref text))
            {
                return args == null || args.Length == 0 ? key : key + ": " + string.Join(", ", args);
            }
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }
    }

    /// <summary>
    /// Colours by key: an application resource (Color or SolidColorBrush).
    /// </summary>
    public class ColorTable
    {

        public bool TryGetColorFromXamlOrConfig(string key, ref Color color)
        {
            object resource = Application.Current?.TryFindResource(key);
            if (resource is Color c)
            {
                color = c;
                return true;
            }
            if (resource is SolidColorBrush brush)
            {
                color = brush.Color;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The host's icons; here every key gives the same blank (transparent) 16x16 image.
    /// </summary>
    public class IconTable
    {
        private static BitmapSource _blank;

        public BitmapSource this[string key]
        {
            get
            {
                if (_blank == null)
                {
                    var blank = BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
                    blank.Freeze();
                    _blank = blank;
                }
                return _blank;
            }
        }
    }

    /// <summary>
    /// The host's settings file, read and written by XmlSerializer; DentalShareSettings derives
    /// from it. Plain properties with the defaults a host starts from.
    /// </summary>
    public class ApplicationSettingsProviderBase
    {
        public bool DentalshareUploadAllowSelectiveReupload { get; set; } = true;
        public bool DentalShareKeepUsernameOnSignout { get; set; } = true;
        public bool AutoStyleTextBlock { get; set; }
        public bool DentalShareAllowOpeningNonHttpsLinks { get; set; }
        public bool DentalShareKillIncompatibleDentalShareUploadVersions { get; set; } = true;
        /// <summary>Seconds that all ended processes get together to exit.</summary>
        public int DentalShareKillWaitForExitTime { get; set; } = 10;
        public bool DentalShareShowDongleSerialOnRegistration { get; set; }
        public bool DentalShareSkipUploadVersionCheck { get; set; }
        public bool HidePrototypeWarning { get; set; }
        public bool IsInternalOrPrototypeVersion { get; set; }
        public bool? IsDentalSharePrototypeRelease { get; set; }
        public string OnlineHelpURLPrefix { get; set; } = "";
        public string OnlineHelpURLPostfix { get; set; } = "";
    }

    /// <summary>
    /// Named only as an alias target (DSFileInfo.cs).
    /// </summary>
    public static class CommonDir
    {
    }

    /// <summary>
    /// The outcome of an operation: Success with Result, or the error.
    /// </summary>
    public class OpResult<T>
    {
        public bool Success { get; set; }
        public T Result { get; set; }
        public Exception Error { get; set; }

        public string GetErrorMessage()
        {
            return Error?.GetExceptionMessageIncludingInnerExceptions();
        }
    }

    public static class OpResult
    {
        public static OpResult<T> FromSuccess<T>(T result)
        {
            return new OpResult<T> { Success = true, Result = result };
        }

        public static OpResult<T> FromError<T>(Exception error)
        {
            return new OpResult<T> { Error = error };
        }

        public static OpResult<T> FromError<T>(string message)
        {
            return FromError<T>(new Exception(message));
        }
    }

    /// <summary>
    /// The host's message box; here the plain WPF one.
    /// </summary>
    public static class SolverenMessageBox
    {
        public static MessageBoxResult Show(Window owner, string msg, string caption)
        {
            return owner == null ? MessageBox.Show(msg, caption) : MessageBox.Show(owner, msg, caption);
        }

        public static MessageBoxResult Show(string msg, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            return MessageBox.Show(msg, caption, button, icon);
        }
    }

    public static class VisualTreeConfigurator
    {
        /// <summary>
        /// In the host this applies the host's styling to the visual tree below the element. The
        /// stand-in has no styling to apply and leaves the tree as it is.
        /// </summary>
        public static void Walk(DependencyObject root)
        {
        }
    }
}

namespace DentalGUIHelper
{
    /// <summary>
    /// The host's busy indicator; here an indeterminate progress bar.
    /// </summary>
    public class BizzySpinner : ProgressBar
    {
        public BizzySpinner()
        {
            IsIndeterminate = true;
            MinWidth = 100;
            MinHeight = 10;
        }
    }
}

namespace welnodor
{
    /// <summary>
    /// Marks a settings class for the host's XmlSerializer include list; carries no data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GenerateXmlSerializerIncludeAttribute : Attribute
    {
    }
}
