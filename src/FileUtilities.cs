using System.IO;

namespace FwuInterface
{
    static class FileUtilities
    {
        /// <summary>
        /// Deletes the folder and all it holds.
        /// </summary>
        public static void DeleteFolder(string path)
        {
            Directory.Delete(path, true);
        }
    }
}
