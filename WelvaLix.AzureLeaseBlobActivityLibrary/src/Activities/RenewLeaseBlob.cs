/*
 * Renews an existing lease on a block blob as an asynchronous workflow activity with no result,
 * restarting the lease's duration under the same id. BeginExecute resolves the account from a
 * configuration setting name, builds the blob reference and stores it in UserState. It then sends
 * the renew request with the lease id as an access condition, and EndExecute reads the stored blob
 * to complete it. Failures are not caught and fault the activity.
 */
using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary.Activities
{
    public sealed class RenewLeaseBlob : AsyncCodeActivity
    {
        [RequiredArgument]
        [DefaultValue("Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString")]
        [Category("CloudBlob")]
        public InArgument<string> ConfigurationName { get; set; }

        [RequiredArgument]
        [DefaultValue(null)]
        [Category("CloudBlob")]
        public InArgument<string> BlobAddress { get; set; }

        /// <summary>
        /// Id of the lease being renewed; storage only accepts the request when it matches the
        /// blob's lease.
        /// </summary>
        [RequiredArgument]
        [DefaultValue(null)]
        [Category("CloudBlob")]
        public InArgument<string> LeaseId { get; set; }

        public RenewLeaseBlob()
        {
            ConfigurationName = "Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString";
        }

        protected override void CacheMetadata(CodeActivityMetadata metadata)
        {
            var configurationNameArgument = new RuntimeArgument("ConfigurationName", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(ConfigurationName, configurationNameArgument);

            var blobAddressArgument = new RuntimeArgument("BlobAddress", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(BlobAddress, blobAddressArgument);

            var leaseIdArgument = new RuntimeArgument("LeaseId", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(LeaseId, leaseIdArgument);

            // The three arguments listed here form the whole argument set, so a new InArgument
            // property must be bound and added here too.
            metadata.SetArgumentsCollection(new Collection<RuntimeArgument>
                                                {
                                                    configurationNameArgument,
                                                    blobAddressArgument,
                                                    leaseIdArgument
                                                });
        }

        protected override IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state)
        {
            var cloudStorageAccount = StorageAccountHelper.GetCloudStorageAccount(ConfigurationName.Get(context));
            var cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();
            var blob = cloudBlobClient.GetBlockBlobReference(BlobAddress.Get(context));
            // UserState carries the blob reference to EndExecute, which runs as a later callback
            // and must finish the request on the same object.
            context.UserState = blob;
            return blob.BeginRenewLease(AccessCondition.GenerateLeaseCondition(LeaseId.Get(context)),
                                              callback, state);
        }

        protected override void EndExecute(AsyncCodeActivityContext context, IAsyncResult result)
        {
            var blob = (CloudBlockBlob)context.UserState;
            // Any storage exception from the renewal surfaces here and faults the activity.
            blob.EndRenewLease(result);
        }
    }
}
