using System.IO;
using ProcessThreads;

namespace Utilities
{
    public class TemporaryDirectory
    {
        /// <summary>Creates a new empty folder under the system's temp folder.</summary>
        public TemporaryDirectory()
        {
            TempDirectoryString = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(TempDirectoryString);
        }

        public string TempDirectoryString { get; }
    }

    public static class FileIOOperations
    {
        public static void ConstructNestedFoldersIfNeeded(string strPath)
        {
            Directory.CreateDirectory(strPath);
        }
    }
}

namespace Utilities.PDK
{
    public static class CabUtilities
    {
        /// <summary>Extracts the cab into the folder, keeping its folder paths.</summary>
        public static bool ExtractCab(string strCab, string strFolder)
        {
            string strArgs = "-x -C \"" + strFolder + "\" \"" + strCab + "\"";
            return new ProcessRunner().RunProcess(
                "gcab", strArgs, 0, out _, out _, out _);
        }
    }
}
