using System.IO;

namespace AutoMate.Utilities.v11
{
    static class FileUtilities
    {
        /// <summary>
        /// Deletes the file at path; a file that is not there is no error. Backslashes are taken as
        /// the system's own separator, so "G:\file.msi" is found where "\" is not one.
        /// </summary>
        internal static void Delete(string path)
        {
            File.Delete(path.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
