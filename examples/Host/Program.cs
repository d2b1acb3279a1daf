// The host program's part, in short: what it sets up before calling RenriNex (settings, the status
// colours of its theme, the additional-data service), and one window that sends a project
// folder's files, shows its conversations, confirms their receipt and signs in.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using RenriNex;
using RenriNex.Services;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// The arguments are the project folder (default: the current folder) and, for a received
        /// project, the DentalShare user it came from (e.g. practice@demogroup).
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string config = Path.Combine(AppContext.BaseDirectory, "Config");
            DentalDB.Config.ApplicationSettings.ConfigDir = config;
            DentalShareUpload.ConfigFile = Path.Combine(config, "DentalshareUploadSettings.xml");
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            SimpleIoc.Default.Register<IAdditionalDataService, AdditionalDataService>();

            var app = new Application();
            // The status colours a host's theme defines.
            foreach (var (keyword, color) in new[] { ("DefaultColor", Colors.WhiteSmoke), ("ColorOk", Colors.LightGreen),
                ("ColorBad", Colors.LightCoral), ("UploadStatus.Legacy", Colors.LightGray), ("UploadStatus.InProgress", Colors.LightSkyBlue),
                ("UploadStatus.Completed", Colors.LightGreen), ("UploadStatus.ReceiptRecieved", Colors.MediumSeaGreen),
                ("UploadStatus.Failed", Colors.LightCoral), ("UploadStatus.Unknown", Colors.Khaki) })
                app.Resources["Dentalshare.Status." + keyword] = new SolidColorBrush(color);
            app.MainWindow = new MainWindow(Path.TrimEndingDirectorySeparator(Path.GetFullPath(args.Length > 0 ? args[0] : ".")),
                args.Length > 1 ? args[1] : null);
            app.Run(app.MainWindow);
        }
    }
}
