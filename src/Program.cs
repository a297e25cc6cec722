/*
 * Entry point that sets up configuration and logging, then runs the update form with the
 * command-line arguments on a single-threaded apartment thread, as Windows Forms requires.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;
using System.Windows.Forms;
using PELDEBEX.Deploy.AutoUpdate.Properties;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Configuration;
using PELDEBEX.Utils.LogProvider;

namespace PELDEBEX.Deploy.AutoUpdate
{
    public class Program
    {
        private static ILogger Logger;

        [STAThread]
        public static void Main(string[] args)
        {
            // Makes relative paths, and FrmMain's use of CurrentDirectory, refer to the
            // executable's own folder regardless of how it was launched.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            InitApp();

            Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

            Logger.LogInformation("Version: {BitSize} bit.", IntPtr.Size == 8 ? 64 : 32);

            Application.Run(new FrmMain(args));
        }

        private static void InitApp()
        {
            GlobalConfigurationUtils.InitConfiguration(Resources.AppSettings);
            LogProviderUtils.InitLogging();
        }
    }
}
