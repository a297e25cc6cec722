/*
 * Holds the process-wide logger factory, which logs nothing until it is replaced, and creates
 * named loggers from it.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PELDEBEX.Utils.Common
{
    public static class AppLogger
    {
        /// <summary>
        ///     Set by <see cref="PELDEBEX.Utils.LogProvider.LogProviderUtils.InitLogging" />.
        /// </summary>
        public static ILoggerFactory LoggerFactory { get; set; } = NullLoggerFactory.Instance;

        public static ILogger CreateLogger(Type? type)
        {
            // The category is the type's full name; a null type, or one with no full name, falls
            // back to "AppLogger".
            return LoggerFactory.CreateLogger(type?.FullName ?? nameof(AppLogger));
        }
    }
}
