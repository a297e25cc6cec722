/*
 * Unpacks a zip archive into a folder behind IZipService, passing both paths to
 * ZipFile.ExtractToDirectory.
 */
using System.IO.Compression;

namespace PELDEBEX.Utils.Zip
{
    public interface IZipService
    {
        void ExtractToDirectory(string zipFile, string folder);
    }

    public class ZipService : IZipService
    {
        public void ExtractToDirectory(string zipFile, string folder)
        {
            // This overload throws instead of overwriting a file that already exists.
            ZipFile.ExtractToDirectory(zipFile, folder);
        }
    }
}
