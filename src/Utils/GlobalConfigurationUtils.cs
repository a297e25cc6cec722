using System.IO;
using Microsoft.Extensions.Configuration;

namespace PELDEBEX.Utils.Configuration
{
    public static class GlobalConfigurationUtils
    {
        /// <summary>
        ///     The application settings.
        /// </summary>
        public static IConfiguration Configuration { get; private set; } = new ConfigurationBuilder().Build();

        /// <summary>
        ///     Load the application settings from JSON.
        /// </summary>
        public static void InitConfiguration(byte[] appSettings)
        {
            Configuration = new ConfigurationBuilder().AddJsonStream(new MemoryStream(appSettings)).Build();
        }
    }
}
