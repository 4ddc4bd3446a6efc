using System;
using System.Collections.Generic;
using System.IO;
using HostStandIn;
using Interfaces.Applications.Objects;
using PluginPayload;
using ProcessThreads;
using Xunit;

namespace SuuCreation.Tests
{
    /// <summary>
    /// Makes a self-signed certificate, and with it a signed payload in Payloads/SUU beside the
    /// assembly, plus an unsigned one in Payloads/Unsigned; SECURE_CAFILE trusts the certificate.
    /// </summary>
    public class PayloadFixture : IDisposable
    {
        public string Work { get; } = Directory.CreateTempSubdirectory("suu-tests").FullName;

        public PayloadFixture()
        {
            string content = Path.Combine(Work, "content");
            Directory.CreateDirectory(Path.Combine(content, "repository"));
            File.WriteAllText(Path.Combine(content, "readme.txt"), "payload");
            File.WriteAllText(Path.Combine(content, "repository", "setup.sh"), "setup");
            string payloads = Path.Combine(AppContext.BaseDirectory, "Payloads");
            if (Directory.Exists(payloads))
                Directory.Delete(payloads, true);
            Directory.CreateDirectory(Path.Combine(payloads, "SUU"));
            Directory.CreateDirectory(Path.Combine(payloads, "Unsigned"));
            string cert = Path.Combine(Work, "cert.pem"), key = Path.Combine(Work, "key.pem");
            string unsigned = Path.Combine(payloads, "Unsigned", "payload.cab");
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Payload -keyout \"{key}\" -out \"{cert}\"");
            Run("gcab", $"-c \"{unsigned}\" readme.txt repository/setup.sh", content);
            Run("osslsigncode", $"sign -certs \"{cert}\" -key \"{key}\" -in \"{unsigned}\" -out \"{Path.Combine(payloads, "SUU", "payload.cab")}\"");
            Environment.SetEnvironmentVariable("SECURE_CAFILE", cert);
        }

        public static string Run(string tool, string args, string folder = null)
        {
            string current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder ?? current);
            try
            {
                Assert.True(new ProcessRunner().RunProcess(tool, args, 0, out string output, out string error, out int status), error);
                return output;
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        public void Dispose() => Directory.Delete(Work, true);
    }

    public class SuuCreatorTests : IClassFixture<PayloadFixture>
    {
        private readonly PayloadFixture fixture;
        private readonly string target;
        private string strError = "";

        public SuuCreatorTests(PayloadFixture fixture)
        {
            this.fixture = fixture;
            target = Path.Combine(fixture.Work, Path.GetRandomFileName(), "out");
        }

        private string Package(string name)
        {
            string path = Path.Combine(fixture.Work, name);
            File.WriteAllText(path, name);
            return path;
        }

        private Repository RepositoryOf(params Bundle[] bundles)
        {
            Repository repository = new Repository();
            repository.Bundles.AddRange(bundles);
            return repository;
        }

        [Fact]
        public void FolderFromBundleListHoldsPayloadCatalogAndPackages()
        {
            List<IBundle> bundles = new List<IBundle> { new Bundle("BIOS", Package("bios.exe")), new Bundle("NIC", Package("nic.exe")) };

            Assert.True(SuuCreator.CreateSUUDirectory(target, bundles, new Controller(), ref strError), strError);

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
            string iso = target + ".iso";

            Assert.True(SuuCreator.CreateSUUISO(iso, RepositoryOf(new Bundle("BIOS", Package("bios.exe"))), new Controller(), ref strError), strError);

            string listing = PayloadFixture.Run("isoinfo", $"-f -J -i \"{iso}\"");
            Assert.Contains("/repository/Catalog.xml", listing);
            Assert.Contains("/repository/bios.exe", listing);
        }

        [Fact]
        public void BundleWithoutPackagesIsRefused()
        {
            Repository repository = RepositoryOf(new Bundle("BIOS", Package("bios.exe")), new Bundle("Empty"));

            Assert.False(SuuCreator.CreateSUUDirectory(target, repository, new Controller(), ref strError));
            Assert.Equal("One or more bundles is not suitable for SUU export", strError);
        }

        [Fact]
        public void UnsignedPayloadExtractsNothing()
        {
            IPayload signed = SuuCreator.SUUPayload;
            SuuCreator.SUUPayload = new Payload("Unsigned");
            try
            {
                Assert.False(SuuCreator.CreateSUUDirectory(target, RepositoryOf(new Bundle("BIOS", Package("bios.exe"))), new Controller(), ref strError));
                Assert.Empty(Directory.GetFileSystemEntries(target));
            }
            finally
            {
                SuuCreator.SUUPayload = signed;
            }
        }

        [Fact]
        public void MissingPackageNamesIt()
        {
            Repository repository = RepositoryOf(new Bundle("BIOS", Package("bios.exe"), Path.Combine(fixture.Work, "gone.exe")));

            Assert.False(SuuCreator.CreateSUUDirectory(target, repository, new Controller(), ref strError));
            Assert.Contains("gone.exe", strError);
        }

        [Fact]
        public void FailedSearchHandsBackItsMessage()
        {
            Assert.False(SuuCreator.CreateSUUISO(target + ".iso", (IRepository)null, new Controller(), ref strError));
            Assert.Equal("Not a repository of this controller", strError);
        }
    }
}
