/*
 * Tests the storage helpers against the blob service named by the test config: reading the
 * connection setting, building blob addresses, the client extension, and leases with XML reads and
 * writes on a blob. TestBlob gives each test a fresh blob in the "tests" container and reads a
 * blob's lease state back. The TryAcquireLease checks separate a lease conflict, which gives null,
 * from a missing blob, which throws.
 */
using System;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Xml.Linq;
using WelvaLix.AzureLeaseBlob.ActivityLibrary;
using Xunit;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary.Tests
{
    // Blobs in the container "tests" of the blob service that the App.config setting names.
    internal static class TestBlob
    {
        /// <summary>
        /// Both the setting name and the connection string held under it are accepted wherever the
        /// tests pass this constant.
        /// </summary>
        internal const string Setting = "Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString";

        internal static readonly CloudBlobClient Client = CloudBlockBlobExtensions.BlobClient(Setting);

        // Creates a new blob and returns its address relative to the account.
        internal static string Create()
        {
            // The container is created on first use, so no setup step is needed before any test.
            Client.GetContainerReference("tests").CreateIfNotExists();
            // The "N" format gives 32 hex digits without hyphens, so each call names a blob no
            // other test uses.
            var address = "tests/" + Guid.NewGuid().ToString("N");
            // The content is checked by the address test below.
            Client.GetBlockBlobReference(address).UploadText("<Process />");
            return address;
        }

        internal static LeaseState LeaseState(string address)
        {
            var blob = Client.GetBlockBlobReference(address);
            // The properties of a new reference hold no lease state until they are fetched from
            // the service.
            blob.FetchAttributes();
            return blob.Properties.LeaseState;
        }
    }

    public class StorageAccountHelperTests
    {
        private static readonly Uri Account = new Uri("http://127.0.0.1:10000/devstoreaccount1");

        [Fact]
        public void GetConfigStringReadsTheAppSettingWhereNoRoleRuns()
        {
            // The test config holds the development storage connection string under this setting
            // name.
            Assert.Equal("UseDevelopmentStorage=true", StorageAccountHelper.GetConfigString(TestBlob.Setting));
        }

        [Fact]
        public void GetCloudStorageAccountTakesAConnectionStringOrASettingName()
        {
            Assert.Equal(Account, StorageAccountHelper.GetCloudStorageAccount("UseDevelopmentStorage=true").BlobEndpoint);
            Assert.Equal(Account, StorageAccountHelper.GetCloudStorageAccount(TestBlob.Setting).BlobEndpoint);
        }

        [Fact]
        public void AppendPathToUriAppendsARelativeAddressAndKeepsOrMovesAnAbsoluteOne()
        {
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/tests/a", StorageAccountHelper.AppendPathToUri(Account, "tests/a", "/").ToString());
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/tests/a",
                StorageAccountHelper.AppendPathToUri(Account, "http://127.0.0.1:10000/devstoreaccount1/tests/a", "/").ToString());
            // An absolute address on another host keeps its path but moves to the account's host
            // and port. The account segment of the path is dropped.
            Assert.Equal("http://127.0.0.1:10000/tests/a", StorageAccountHelper.AppendPathToUri(Account, "https://elsewhere.example/tests/a", "/").ToString());
        }
    }

    public class CloudBlockBlobExtensionsTests
    {
        [Fact]
        public void BlobClientTakesASettingNameAndRefusesNull()
        {
            Assert.Equal(new Uri("http://127.0.0.1:10000/devstoreaccount1"), TestBlob.Client.BaseUri);
            Assert.Throws<ArgumentNullException>(() => CloudBlockBlobExtensions.BlobClient(null));
        }

        [Fact]
        public void GetBlockBlobReferenceResolvesAnAddressRelativeToTheAccount()
        {
            var address = TestBlob.Create();
            var blob = TestBlob.Client.GetBlockBlobReference(address);
            Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/" + address, blob.Uri.ToString());
            Assert.Equal("<Process />", blob.DownloadText());
        }

        [Fact]
        public void TryAcquireLeaseGivesAnIdThenNullWhileTheLeaseHolds()
        {
            var blob = TestBlob.Client.GetBlockBlobReference(TestBlob.Create());
            Assert.NotNull(blob.TryAcquireLease(TimeSpan.FromSeconds(15)));
            Assert.Null(blob.TryAcquireLease(TimeSpan.FromSeconds(15), Guid.NewGuid().ToString()));

            var missing = TestBlob.Client.GetBlockBlobReference("tests/missing");
            // A missing blob is not a conflict, so it throws with status 404 instead of giving
            // null.
            Assert.Equal(404, Assert.Throws<StorageException>(() => missing.TryAcquireLease(TimeSpan.FromSeconds(15))).RequestInformation.HttpStatusCode);
        }

        [Fact]
        public void FromXmlThenToXmlUnderTheLeaseGivesTheElementBack()
        {
            var blob = TestBlob.Client.GetBlockBlobReference(TestBlob.Create());
            var leaseId = blob.TryAcquireLease(TimeSpan.FromSeconds(15));
            var element = new XElement("Process", new XAttribute("name", "p"), new XElement("Event", new XAttribute("id", "1.0")));

            // FromXml writes the element to the blob under the lease and returns the same
            // instance.
            Assert.Same(element, blob.FromXml(element, leaseId));
            Assert.Equal(element.ToString(), blob.ToXml(leaseId).ToString());
            // Reading with an id that does not hold the lease is refused by the service.
            Assert.Throws<StorageException>(() => blob.ToXml(Guid.NewGuid().ToString()));
        }
    }
}
