/*
 * Holds the update server locations and the product name, and loads them once per process. The
 * first call to GetAutoUpdateConfiguration deserializes them from the XML file at
 * OLD_SETIUM_SERVER_ADDR if that file exists, and otherwise builds built-in defaults. Every later
 * call returns that cached instance.
 */
using System;
using System.IO;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Deploy.AutoUpdate
{
    [Serializable]
    public class AutoUpdateConfiguration
    {
        public string? ProductBaseName { get; set; }

        public string VersionXmlUrl { get; set; }

        /// <summary>
        ///     Package Url
        /// </summary>
        public string PackageBaseUrl { get; set; }
    }

    public static partial class AutoUpdateUtils
    {
        private static AutoUpdateConfiguration? _autoUpdateConfiguration;

        /// <summary>
        /// The default branch sets no ProductBaseName, so it stays null. PackageBaseUrl ends in a
        /// slash because callers append relative package names to it directly.
        /// </summary>
        public static AutoUpdateConfiguration GetAutoUpdateConfiguration()
        {
            if (_autoUpdateConfiguration is not null)
            {
                return _autoUpdateConfiguration;
            }

            if (File.Exists(OLD_SETIUM_SERVER_ADDR))
            {
                _autoUpdateConfiguration =
                    XmlDataClass.FromXmlFile<AutoUpdateConfiguration>(OLD_SETIUM_SERVER_ADDR);
            }
            else
            {
                _autoUpdateConfiguration = new AutoUpdateConfiguration
                {
                    VersionXmlUrl = "https://updates.example/DPTY2/Downloads/VersionInfo.xml",
                    PackageBaseUrl = "https://updates.example/DPTY2/Downloads/"
                };
            }

            return _autoUpdateConfiguration;
        }
    }
}
