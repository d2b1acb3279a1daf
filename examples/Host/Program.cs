// The host program's part, in short: what it sets up before calling RenriNex, and one window that
// sends a project folder's files, shows its conversations and signs in.
using System;
using System.IO;
using System.Windows;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using RenriNex;
using RenriNex.Services;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// The argument is the project folder (default: the current folder).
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
            app.MainWindow = new MainWindow(Path.TrimEndingDirectorySeparator(Path.GetFullPath(args.Length > 0 ? args[0] : ".")));
            app.Run(app.MainWindow);
        }
    }
}
