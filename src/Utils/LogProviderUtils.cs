using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Configuration;

namespace PELDEBEX.Utils.LogProvider
{
    public static class LogProviderUtils
    {
        /// <summary>
        ///     Log to the console, with the levels of the settings' "Logging" section.
        /// </summary>
        public static void InitLogging()
        {
            AppLogger.LoggerFactory = LoggerFactory.Create(builder => builder
                .AddConfiguration(GlobalConfigurationUtils.Configuration.GetSection("Logging"))
                .AddConsole());
        }
    }
}
