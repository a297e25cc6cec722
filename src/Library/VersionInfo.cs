using System;

namespace PELDEBEX.Library.Version
{
    /// <summary>
    ///     Version information of a product and the names of its packages on the server.
    /// </summary>
    [Serializable]
    public class VersionInfo
    {
        public VersionInfo()
        {
        }

        public VersionInfo(string? product, string version)
        {
            Product = product;
            Version = version;
        }

        public string? Product { get; set; }

        /// <summary>
        ///     The version, "major.minor.build".
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        ///     The product package, under the package base URL.
        /// </summary>
        public string? ServerPackage { get; set; }

        /// <summary>
        ///     The auto update package, under the package base URL.
        /// </summary>
        public string? ServerAutoUpdatePackage { get; set; }

        public int Major => GetPart(0);

        public int Minor => GetPart(1);

        public int Build => GetPart(2);

        /// <summary>
        ///     Greater than zero when this version is newer than <paramref name="other" />.
        /// </summary>
        public int CompareTo(VersionInfo other)
        {
            var result = Major.CompareTo(other.Major);
            if (result == 0)
            {
                result = Minor.CompareTo(other.Minor);
            }

            return result != 0 ? result : Build.CompareTo(other.Build);
        }

        private int GetPart(int index)
        {
            var parts = (Version ?? string.Empty).Split('.');
            return index < parts.Length && int.TryParse(parts[index], out var part) ? part : 0;
        }
    }
}
