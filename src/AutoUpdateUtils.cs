namespace PELDEBEX.Deploy.AutoUpdate
{
    public static partial class AutoUpdateUtils
    {
        /// <summary>
        ///     The local version information XML, relative to the exe's folder.
        /// </summary>
        public const string VERSION_XML = "VersionInfo.xml";

        /// <summary>
        ///     The auto update settings XML (<see cref="AutoUpdateConfiguration" />), relative to the exe's folder.
        /// </summary>
        public const string OLD_SETIUM_SERVER_ADDR = "ServerAddr.xml";
    }
}
