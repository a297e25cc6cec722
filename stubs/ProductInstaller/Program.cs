// Stand-in for the product's installer, a host program that this project does not hold.
// Run with -forceinstall from the unpacked product package, it "installs" the product by recording
// the package's version (VersionInfo.xml beside it) as the product's DisplayName under the registry key
// that FrmMain.RegGetNameFromProductCode reads, and exits 0; it exits 1 when it cannot.
using System;
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;

namespace PELDEBEX.Stubs.ProductInstaller
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || args[0] != "-forceinstall")
            {
                Console.Error.WriteLine("usage: PELDEBEX.AuUpd.Cnt.exe -forceinstall");
                return 1;
            }

            try
            {
                var versionXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VersionInfo.xml");
                var version = XDocument.Load(versionXml).Root.Element("Version").Value;
                // Windows Installer's key for product code {DCE9169D-EF81-46DB-A95E-06F4CF8966F5}, in its packed form.
                using (var key = Registry.LocalMachine.CreateSubKey(
                           @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\D9619ECD18FEBD649AE5604FFC98665F\InstallProperties"))
                {
                    key.SetValue("DisplayName", version);
                }

                Console.WriteLine("Installed version " + version);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
