using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HostStandIn;
using Interfaces.Applications;
using Interfaces.Applications.Objects;
using PluginPayload;
using ProcessThreads;
using Xunit;

namespace SuuCreation.Tests
{
    /// <summary>
    /// Signs a payload with a self-signed certificate into Payloads/SUU beside the assembly, keeps
    /// an unsigned one in Payloads/Unsigned, and trusts the certificate through SECURE_CAFILE.
    /// </summary>
    public class PayloadFixture : IDisposable
    {
        /// <summary>
        /// A fresh temp folder that all tests of the class share through the fixture; Dispose
        /// deletes it.
        /// </summary>
        public string Work { get; } = Directory.CreateTempSubdirectory("suu-tests").FullName;

        public PayloadFixture()
        {
            // Deleting Payloads first leaves only this run's cabs for
            // Payload.GetLatestLocalPayloadFile to choose from.
            string payloads = Path.Combine(AppContext.BaseDirectory, "Payloads"), current = Directory.GetCurrentDirectory();
            if (Directory.Exists(payloads))
                Directory.Delete(payloads, true);
            Directory.CreateDirectory(Path.Combine(payloads, "SUU"));
            Directory.CreateDirectory(Path.Combine(Work, "repository"));
            File.WriteAllText(Path.Combine(Work, "readme.txt"), "payload");
            File.WriteAllText(Path.Combine(Work, "repository", "setup.sh"), "setup");
            // gcab runs from Work so the cab stores the relative paths readme.txt and
            // repository/setup.sh. The current directory is process-wide, so it is restored right
            // after.
            Directory.SetCurrentDirectory(Work);
            Run("gcab", "-c unsigned.cab readme.txt repository/setup.sh");
            Directory.SetCurrentDirectory(current);
            // -nodes leaves the key unencrypted, so osslsigncode can read it without a passphrase.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Payload -keyout {Work}/key.pem -out {Work}/cert.pem");
            Run("osslsigncode", $"sign -certs {Work}/cert.pem -key {Work}/key.pem -in {Work}/unsigned.cab -out \"{payloads}/SUU/payload.cab\"");
            Directory.CreateDirectory(Path.Combine(payloads, "Unsigned"));
            // An unchanged copy of the same cab for UnsignedPayloadExtractsNothing.
            File.Copy(Path.Combine(Work, "unsigned.cab"), Path.Combine(payloads, "Unsigned", "payload.cab"));
            // Secure.Verify reads this variable, so the self-signed certificate becomes the
            // trusted CA for every test in the process.
            Environment.SetEnvironmentVariable("SECURE_CAFILE", Path.Combine(Work, "cert.pem"));
        }

        public static string Run(string tool, string args)
        {
            // Fails the test unless the exit status is 0, showing stderr as the reason. It returns
            // stdout, which the ISO test searches.
            Assert.True(new ProcessRunner().RunProcess(tool, args, 0, out string output, out string error, out int status), error);
            return output;
        }

        public void Dispose() => Directory.Delete(Work, true);
    }

    public class SuuCreatorTests : IClassFixture<PayloadFixture>
    {
        private readonly string work, target;
        private string strError = "";

        public SuuCreatorTests(PayloadFixture fixture)
        {
            work = fixture.Work;
            // xUnit builds a new instance for each test, so each test gets its own target, a
            // folder that does not exist yet.
            target = Path.Combine(work, Path.GetRandomFileName(), "out");
        }

        /// <summary>
        /// Each file holds its own name as text, for example nic.exe holds "nic.exe", which the
        /// folder test checks after the copy.
        /// </summary>
        private Bundle BundleOf(string name, params string[] files)
        {
            foreach (string file in files)
                File.WriteAllText(Path.Combine(work, file), file);
            return new Bundle(name, Array.ConvertAll(files, file => Path.Combine(work, file)));
        }

        private static Repository RepositoryOf(params Bundle[] bundles)
        {
            Repository repository = new Repository();
            repository.Bundles.AddRange(bundles);
            return repository;
        }

        private class DownloadedController : Controller, IController
        {
            IStatus IController.SaveAsFlattenedRepository(string strSaveLocation, ref IRepository repository, out IDownloadManager downloadManager)
            {
                IStatus status = SaveAsFlattenedRepository(strSaveLocation, ref repository, out downloadManager);
                while (downloadManager.CurrentDownloads < downloadManager.TotalDownloads)
                    Thread.Sleep(10);
                return status;
            }
        }

        [Fact]
        public void FolderFromBundleListHoldsPayloadCatalogAndPackages()
        {
            List<IBundle> bundles = new List<IBundle> { BundleOf("BIOS", "bios.exe"), BundleOf("NIC", "nic.exe") };

            Assert.True(SuuCreator.CreateSUUDirectory(target, bundles, new Controller(), ref strError), strError);

            // The payload is extracted into the target's root, keeping the cab's folder paths.
            Assert.True(File.Exists(Path.Combine(target, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(target, "repository", "setup.sh")));
            string catalog = File.ReadAllText(Path.Combine(target, "repository", "Catalog.xml"));
            foreach (string name in new[] { "BIOS", "NIC", "bios.exe", "nic.exe" })
                Assert.Contains(name, catalog);
            Assert.Equal("nic.exe", File.ReadAllText(Path.Combine(target, "repository", "nic.exe")));
        }

        [Fact]
        public void IsoFromRepositoryListsCatalog()
        {
            Assert.True(SuuCreator.CreateSUUISO(target + ".iso", RepositoryOf(BundleOf("BIOS", "bios.exe")), new Controller(), ref strError), strError);

            // isoinfo -f lists every path in the image, and -J reads it with Joliet names.
            Assert.Contains("/repository/Catalog.xml", PayloadFixture.Run("isoinfo", $"-f -J -i {target}.iso"));
        }

        [Fact]
        public void RefusedExportsReturnFalseWithTheReason()
        {
            Assert.False(SuuCreator.CreateSUUDirectory(target, RepositoryOf(BundleOf("BIOS", "bios.exe"), BundleOf("Empty")), new Controller(), ref strError));
            Assert.Equal("One or more bundles is not suitable for SUU export", strError);

            // gone.exe is never written, and the reason must name it.
            Assert.False(SuuCreator.CreateSUUDirectory(target, RepositoryOf(new Bundle("BIOS", Path.Combine(work, "gone.exe"))), new Controller(), ref strError));
            Assert.Contains("gone.exe", strError);

            Assert.False(SuuCreator.CreateSUUDirectory(target, RepositoryOf(new Bundle("BIOS", Path.Combine(work, "lost.exe"))), new DownloadedController(), ref strError));
            Assert.Contains("lost.exe", strError);

            Assert.False(SuuCreator.CreateSUUISO(target + ".iso", (IRepository)null, new Controller(), ref strError));
            Assert.Equal("Not a repository of this controller", strError);
        }

        [Fact]
        public void UnsignedPayloadExtractsNothing()
        {
            IPayload signed = SuuCreator.SUUPayload;
            // A static swap shared with the other tests, undone in finally so later exports use
            // the signed payload again.
            SuuCreator.SUUPayload = new Payload("Unsigned");
            try
            {
                Assert.False(SuuCreator.CreateSUUDirectory(target, RepositoryOf(BundleOf("BIOS", "bios.exe")), new Controller(), ref strError));
                // GetFileSystemEntries throws when the folder is missing, so the target must exist
                // yet hold nothing from the unverified cab.
                Assert.Empty(Directory.GetFileSystemEntries(target));
            }
            finally
            {
                SuuCreator.SUUPayload = signed;
            }
        }
    }
}
