/*
 * Builds an SUU directory from a list of bundles. The controller first creates a repository and
 * validates each bundle. A verified local "SUU" payload cab is then extracted into the target, and
 * the repository is saved as a flattened catalog under its "repository" folder. The code then
 * polls the download manager until all downloads finish or an error message appears. The ISO path
 * builds that directory in a temporary folder and packs it with genisoimage, and the overloads
 * taking a repository first search it for bundles through the controller.
 */
using System;
using System.Collections.Generic;
using Interfaces.Applications.Objects;
using Utilities.PDK;
using PluginPayload;
using System.IO;
using DellSecurityManager;
using Utilities;
using System.Threading;
using ProcessThreads;

namespace SuuCreation
{
    public class SuuCreator
    {
       /// <summary>
       /// Static and settable, so every call in the process uses whichever payload was assigned
       /// last.
       /// </summary>
       public static IPayload SUUPayload { get; set; } = new Payload("SUU");

        public static bool CreateSUUDirectory(
                    string strTarget,
                    List<IBundle> lstBundles,
                    Interfaces.Applications.IController controller,
                    ref string strError)
        {
            bool isSuccessful = false;
            Dictionary<IBundle, IBundleValidation> dicValidationResults = null;
            IRepository createdSUURepository = null;
            // The controller fills both the new repository and the per-bundle validation results;
            // they are only used when the returned status is Success.
            IStatus iStatus = controller.CreateSUURepository(lstBundles, ref createdSUURepository, out dicValidationResults);

            if (iStatus.Status == eStatus.Success)
            {
                if (AreAllBundlesValidForSUUExport(dicValidationResults))
                {
                    string strPayload = SUUPayload.GetLatestLocalPayloadFile();
                    // With no local payload file the method returns false and leaves strError as
                    // the caller passed it.
                    if (string.IsNullOrEmpty(strPayload))
                        return false;

                    // The cab is extracted straight into strTarget, so the returned location is
                    // strTarget itself, or null when the payload is missing or fails verification.
                    string strLocation = CreateBaseFileStructureFromCab(SUUPayload.GetLatestLocalPayloadFile(), strTarget); 
                    if (String.IsNullOrEmpty(strLocation))
                    { return false; }

                    IDownloadManager downloadManager = null;
                    
                    // For a target of "/tmp/x" on a system using '/', this gives
                    // "/tmp/x/repository/Catalog.xml".
                    string strSaveLocation = strLocation + Path.DirectorySeparatorChar + "repository" + Path.DirectorySeparatorChar + "Catalog.xml";
                    iStatus = controller.SaveAsFlattenedRepository(
                        strSaveLocation, 
                        ref createdSUURepository,
                        out downloadManager);

                    if (iStatus.Status == eStatus.Success)
                    {
                        isSuccessful = HaveAllRepoContentsDownloadedSuccessfully(ref strError, downloadManager);
                    }
                }
                else
                {
                    strError = "One or more bundles is not suitable for SUU export";
                }
            }
             // A failed CreateSUURepository or SaveAsFlattenedRepository status also returns
             // false, but leaves strError unset.
             return isSuccessful;
        }

        /// <summary>
        /// Returns false with the download manager's message in strError, or true once
        /// CurrentDownloads reaches TotalDownloads with no message reported.
        /// </summary>
        private static bool HaveAllRepoContentsDownloadedSuccessfully(ref string strError, IDownloadManager downloadManager)
        {
            bool isSuccessful = true;
            // Thread.Sleep(0) only gives up the rest of the time slice, so this loop keeps polling
            // without pausing between checks; each pass reads the last error and stops at the
            // first non-empty one.
            while (downloadManager.CurrentDownloads < downloadManager.TotalDownloads)
            {
                Thread.Sleep(0);
                strError = downloadManager.GetLastErrorMessage();
                if (!string.IsNullOrEmpty(strError))
                {
                    isSuccessful = false;
                    break;
                }
            }

            // A last download that fails can end the wait before the loop reads its message.
            string strLastError = downloadManager.GetLastErrorMessage();
            if (isSuccessful && !string.IsNullOrEmpty(strLastError))
            {
                strError = strLastError;
                isSuccessful = false;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Checks every result without stopping early; an empty dictionary yields true.
        /// </summary>
        private static bool AreAllBundlesValidForSUUExport(Dictionary<IBundle, IBundleValidation> dicValidationResults)
        {
            bool isValid = true;
            foreach (var item in dicValidationResults.Values)
            {
                if (!item.BundleIsValid)
                {
                    isValid = false;
                }
            }
            return isValid;
        }

        private static string CreateBaseFileStructureFromCab(string strDirectorySource, string strDirectoryDestination)
        {
            // The destination is created before the payload is checked, so it can exist even when
            // this method returns null.
            DirectoryInfo targetDirectoryInfo = new DirectoryInfo(strDirectoryDestination);
            if (!Directory.Exists(targetDirectoryInfo.FullName))
            {
                Directory.CreateDirectory(targetDirectoryInfo.FullName);
            }

            DirectoryInfo infoPayload = new DirectoryInfo(strDirectorySource);
            Secure securityManager = new Secure();
            // Extraction happens only when the payload file exists and Secure.Verify accepts it.
            if (File.Exists(infoPayload.FullName) &&
                securityManager.Verify(infoPayload.FullName))
            {
                CabUtilities.ExtractCab(infoPayload.FullName, strDirectoryDestination);
            }
            else
            {
                strDirectoryDestination = null;
            }
            return strDirectoryDestination;
        }

        public static bool CreateSUUDirectory(
                   string strTarget,
                   IRepository repository,
                   Interfaces.Applications.IController controller,
                   ref string strError)
        {
            // The search is built first and then run against the given repository; whichever call
            // fails supplies its status message to strError.
            ISearch search = null;
            IStatus iStatus = controller.CreateSearch(ref search);
            List<IBundle> lstBundles = null;
            if (iStatus.Status == eStatus.Success)
            {
                iStatus = controller.SearchRepositoryForBundles(search, repository, out lstBundles);
            }

            if (iStatus.Status == eStatus.Success)
            {
                return CreateSUUDirectory(strTarget, lstBundles, controller, ref strError);
            }
            else
            {
                strError = iStatus.Message;
                return false;
            }
        }

        public static bool CreateSUUISO(
            string strTarget,
            IRepository repository,
            Interfaces.Applications.IController controller,
            ref string strError)
        {
            // Same search-then-delegate steps as the directory overload, but hands the bundles on
            // to the ISO overload.
            ISearch search = null;
            IStatus iStatus = controller.CreateSearch(ref search);
            List<IBundle> lstBundles = null;
            if (iStatus.Status == eStatus.Success)
            {
                iStatus = controller.SearchRepositoryForBundles(search, repository, out lstBundles);
            }

            if (iStatus.Status == eStatus.Success)
            {
                return CreateSUUISO(strTarget, lstBundles, controller, ref strError);
            }
            else
            {
                strError = iStatus.Message;
                return false;
            }
        }

        public static bool CreateSUUISO(
                    string strTarget,
                    List<IBundle> lstBundles,
                    Interfaces.Applications.IController controller,
                    ref string strError)
        {
            TemporaryDirectory temporaryDirectory = new TemporaryDirectory();
            string strDirTemp = temporaryDirectory.TempDirectoryString;
            // The SUU directory is assembled in a temporary folder, which then becomes the ISO
            // source.
            bool isSuccessful = CreateSUUDirectory(strDirTemp, lstBundles, controller, ref strError);

            if (isSuccessful)
            {
                isSuccessful = MakeISOAtLocation(strDirTemp, strTarget);

            }
            return isSuccessful;
        }

        private static bool MakeISOAtLocation(string strISODir, string strOutputFileName)
        {
            // genisoimage is looked up beside the executing assembly, not in the working directory
            // or on the path.
            string strAppLocation = new DirectoryInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).Parent.FullName;
            string strCurrentWorkingDirectory = Directory.GetCurrentDirectory();
            DirectoryInfo outputLocation = new DirectoryInfo(strOutputFileName);

            // Creates the output file's parent folders so genisoimage can write the image there.
            FileIOOperations.ConstructNestedFoldersIfNeeded(outputLocation.Parent.FullName);
            // The current directory is process-wide, so this change is visible to all threads
            // until the finally block restores it, even when the run throws.
            Directory.SetCurrentDirectory(strISODir);
            try
            {
                ProcessThreads.ProcessRunner prProcRunner = new ProcessThreads.ProcessRunner();
                string strTool = strAppLocation + Path.DirectorySeparatorChar + "genisoimage";
                // For output "/out/a.iso" and source "/tmp/x" this gives: -J -R -V CUSTOM_SUU
                // -joliet-long -o "/out/a.iso" "/tmp/x", with Joliet and Rock Ridge names and
                // volume label CUSTOM_SUU.
                string strArgs = "-J -R -V CUSTOM_SUU -joliet-long -o \"" +
                    outputLocation.FullName + "\" \"" + strISODir + "\"";
                short sExpectedExitCode = 0;
                string strProcOutput = "", strProcError = ""; int intExitStatus = 1;
                prProcRunner.RunProcess(
                    strTool, strArgs, sExpectedExitCode, out strProcOutput, out strProcError, out intExitStatus);
                // Success depends only on exit status 0; the captured output and error text are
                // dropped, and strError is not set on failure.
                return (intExitStatus == 0);
            }
            finally 
            {
                Directory.SetCurrentDirectory(strCurrentWorkingDirectory);
            }
        }
    }
}
