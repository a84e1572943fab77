using System.IO;
using System.Text;

namespace GarriZo
{
    /// <summary>
    /// File output hook for diagnostics; the file counterpart of <see cref="ReleaseConsole"/>.
    /// </summary>
    public static class ReleaseLog
    {
        /// <summary>
        /// Appends text to a file, creating the file if it does not exist.
        /// </summary>
        /// <param name="path">The file to append to.</param>
        /// <param name="text">The text to append.</param>
        public static void AppendAllText(string path, string text)
        {
            File.AppendAllText(path, text);
        }

        /// <summary>
        /// Appends text to a file in the given encoding, creating the file if it does not exist.
        /// </summary>
        /// <param name="path">The file to append to.</param>
        /// <param name="text">The text to append.</param>
        /// <param name="encoding">The character encoding to use.</param>
        public static void AppendAllText(string path, string text, Encoding encoding)
        {
            File.AppendAllText(path, text, encoding);
        }
    }
}
