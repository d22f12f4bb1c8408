/*
 * Extension helpers over the storage client, used by the lease scope and for XML reads and writes
 * of a leased blob. GetBlockBlobReference builds a blob from a path relative to the client's base
 * URI. TryAcquireLease turns a lease conflict into a null result so callers can retry. ToXml and
 * FromXml read and replace the blob's XML under a lease access condition.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary
{
    public static class CloudBlockBlobExtensions
    {
        public static CloudBlobClient BlobClient(string account)
        {
            if (string.IsNullOrEmpty(account)) throw new ArgumentNullException(nameof(account));
            // The client is created for the storage account that StorageAccountHelper returns for
            // the given value.
            return StorageAccountHelper.GetCloudStorageAccount(account).CreateCloudBlobClient();
        }

        public static CloudBlockBlob GetBlockBlobReference(this CloudBlobClient client,string blobAddress)
        {
            // The address is appended to the client's base URI using the client's delimiter, and
            // the blob reuses the client's credentials.
            return new CloudBlockBlob(
                StorageAccountHelper.AppendPathToUri(client.BaseUri, blobAddress, client.DefaultDelimiter), client.Credentials);
        }
        public static string TryAcquireLease(this CloudBlockBlob blob, TimeSpan ts, string leaseId = null)
        {
            try
            {
                return blob.AcquireLease(ts, leaseId);
            }
            catch (StorageException e)
            {
                // A 409 Conflict means another lease is active, so null tells the caller to retry.
                // Every other storage failure is rethrown unchanged.
                if (e.RequestInformation.HttpStatusCode == (int)System.Net.HttpStatusCode.Conflict)
                    return null;
                throw;
            }
        }
        public static XElement ToXml(this CloudBlockBlob blob,string leaseId)
        {
            using (var ms = new MemoryStream())
            {
                // The lease condition makes the service reject the read if the ID doesn't match
                // the blob's active lease.
                blob.DownloadToStream(ms,AccessCondition.GenerateLeaseCondition(leaseId));
                // Rewinds the stream so XElement.Load parses from the first downloaded byte.
                ms.Position = 0;
                return XElement.Load(ms);
            }
        }
        public static XElement FromXml(this CloudBlockBlob blob, XElement element, string leaseId)
        {
            // Replaces the whole blob with the element's text, encoded as UTF-8 without a
            // byte-order mark. The same element is returned so calls can be chained.
            using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(element.ToString())))
            {
                blob.UploadFromStream(ms,AccessCondition.GenerateLeaseCondition(leaseId));
            }
            return element;
        }
    }
}
