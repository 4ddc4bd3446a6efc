// Stand-in for the host application's controller, which hands the library its repositories,
// searches and downloads. The host is not rebuilt here: this plain replacement does the work
// from its input, so that SuuCreator's jobs run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Interfaces.Applications;
using Interfaces.Applications.Objects;

namespace HostStandIn
{
    public record ControllerStatus(eStatus Status, string Message = null) : IStatus;

    public class Bundle : IBundle
    {
        public Bundle(string name, params string[] packages)
        {
            Name = name;
            Packages = packages.ToList();
        }

        public string Name { get; }
        public List<string> Packages { get; }
    }

    public class Repository : IRepository
    {
        public List<Bundle> Bundles { get; } = new List<Bundle>();
    }

    public class Search : ISearch
    {
    }

    public record BundleValidation(bool BundleIsValid) : IBundleValidation;

    /// <summary>Copies every package file into one folder on a background thread.</summary>
    public class DownloadManager : IDownloadManager
    {
        private int intCurrent;
        private volatile string strLastError;

        public DownloadManager(List<string> packages, string folder)
        {
            TotalDownloads = packages.Count;
            new Thread(() =>
            {
                foreach (string package in packages)
                {
                    try
                    {
                        File.Copy(package, Path.Combine(folder, Path.GetFileName(package)), true);
                    }
                    catch (Exception e)
                    {
                        // A failed copy still counts as finished.
                        strLastError = "Could not download " + package + ": " + e.Message;
                    }
                    Interlocked.Increment(ref intCurrent);
                }
            }) { IsBackground = true }.Start();
        }

        public int CurrentDownloads => Volatile.Read(ref intCurrent);
        public int TotalDownloads { get; }
        public string GetLastErrorMessage() => strLastError;
    }

    public class Controller : IController
    {
        private static readonly IStatus NotARepositoryOfThisController =
            new ControllerStatus(eStatus.Failure, "Not a repository of this controller");

        public IStatus CreateSUURepository(
            List<IBundle> lstBundles,
            ref IRepository repository,
            out Dictionary<IBundle, IBundleValidation> dicValidationResults)
        {
            Repository created = new Repository();
            dicValidationResults = new Dictionary<IBundle, IBundleValidation>();
            foreach (Bundle bundle in lstBundles)
            {
                created.Bundles.Add(bundle);
                dicValidationResults[bundle] = new BundleValidation(bundle.Packages.Count > 0);
            }
            repository = created;
            return new ControllerStatus(eStatus.Success);
        }

        public IStatus SaveAsFlattenedRepository(
            string strSaveLocation,
            ref IRepository repository,
            out IDownloadManager downloadManager)
        {
            downloadManager = null;
            if (!(repository is Repository stored))
                return NotARepositoryOfThisController;
            string folder = Path.GetDirectoryName(Path.GetFullPath(strSaveLocation));
            Directory.CreateDirectory(folder);
            new XElement("Catalog", stored.Bundles.Select(bundle =>
                new XElement("Bundle", new XAttribute("name", bundle.Name), bundle.Packages.Select(package =>
                    new XElement("Package", new XAttribute("file", Path.GetFileName(package)))))))
                .Save(strSaveLocation);
            downloadManager = new DownloadManager(stored.Bundles.SelectMany(bundle => bundle.Packages).ToList(), folder);
            return new ControllerStatus(eStatus.Success);
        }

        public IStatus CreateSearch(ref ISearch search)
        {
            search = new Search();
            return new ControllerStatus(eStatus.Success);
        }

        /// <summary>The default search takes every bundle of the repository.</summary>
        public IStatus SearchRepositoryForBundles(ISearch search, IRepository repository, out List<IBundle> lstBundles)
        {
            lstBundles = null;
            if (!(repository is Repository stored))
                return NotARepositoryOfThisController;
            lstBundles = stored.Bundles.Cast<IBundle>().ToList();
            return new ControllerStatus(eStatus.Success);
        }
    }
}
