/*
 * Declares the contracts between the export code and a host controller: marker interfaces for
 * bundles, repositories and searches, a validity flag per bundle, a download manager read through
 * its counts, and a status of success or failure with a message. Each controller call returns such
 * a status and hands back its results through ref or out parameters.
 */
using System.Collections.Generic;
using Interfaces.Applications.Objects;

namespace Interfaces.Applications.Objects
{
    public enum eStatus
    {
        Success,
        Failure
    }

    public interface IStatus
    {
        eStatus Status { get; }
        string Message { get; }
    }

    public interface IBundle
    {
    }

    public interface IRepository
    {
    }

    public interface ISearch
    {
    }

    public interface IBundleValidation
    {
        bool BundleIsValid { get; }
    }

    /// <summary>
    /// CurrentDownloads reaching TotalDownloads is how a caller can tell that the downloads have
    /// ended.
    /// </summary>
    public interface IDownloadManager
    {
        int CurrentDownloads { get; }
        int TotalDownloads { get; }
        string GetLastErrorMessage();
    }
}

namespace Interfaces.Applications
{
    /// <summary>The host application's controller, handed in by the library's caller.</summary>
    public interface IController
    {
        IStatus CreateSUURepository(
            List<IBundle> lstBundles,
            ref IRepository repository,
            out Dictionary<IBundle, IBundleValidation> dicValidationResults);

        IStatus SaveAsFlattenedRepository(
            string strSaveLocation,
            ref IRepository repository,
            out IDownloadManager downloadManager);

        IStatus CreateSearch(ref ISearch search);

        IStatus SearchRepositoryForBundles(ISearch search, IRepository repository, out List<IBundle> lstBundles);
    }
}
