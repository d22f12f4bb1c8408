/*
 * Breaks the current lease on a block blob as an asynchronous workflow activity and returns the
 * time left before the lease actually ends. BeginExecute resolves the account, creates the blob
 * reference, keeps it in UserState and starts the break request, and EndExecute takes that
 * reference back to finish the call. No lease id is needed, and storage errors are not caught, so
 * any failure faults the activity.
 */
using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.WindowsAzure.Storage.Blob;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary.Activities
{
    public sealed class BreakLeaseBlob : AsyncCodeActivity<TimeSpan>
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
        /// Break period sent with the request; the TimeSpan returned reports how long remains until
        /// the lease is broken.
        /// </summary>
        [RequiredArgument]
        [DefaultValue(null)]
        [Category("CloudBlob")]
        public InArgument<TimeSpan> LeaseTime { get; set; }

        public BreakLeaseBlob()
        {
            ConfigurationName = "Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString";
        }

        /// <summary>
        /// The three arguments bound and listed here form the activity's entire argument set, so a
        /// new InArgument property must be added to both.
        /// </summary>
        protected override void CacheMetadata(CodeActivityMetadata metadata)
        {
            var configurationNameArgument = new RuntimeArgument("ConfigurationName", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(ConfigurationName, configurationNameArgument);

            var blobAddressArgument = new RuntimeArgument("BlobAddress", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(BlobAddress, blobAddressArgument);

            var leaseTimeArgument = new RuntimeArgument("LeaseTime", typeof(TimeSpan), ArgumentDirection.In, true);
            metadata.Bind(LeaseTime, leaseTimeArgument);

            metadata.SetArgumentsCollection(new Collection<RuntimeArgument>
                                                {
                                                    configurationNameArgument,
                                                    blobAddressArgument,
                                                    leaseTimeArgument
                                                });
        }

        protected override IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state)
        {
            var cloudStorageAccount = StorageAccountHelper.GetCloudStorageAccount(ConfigurationName.Get(context));
            var cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();
            var blob = cloudBlobClient.GetBlockBlobReference(BlobAddress.Get(context));
            // Stored so that EndExecute, invoked as a later callback, completes the request on the
            // same blob object.
            context.UserState = blob;
            return blob.BeginBreakLease(LeaseTime.Get(context),
                                              callback, state);
        }

        protected override TimeSpan EndExecute(AsyncCodeActivityContext context, IAsyncResult result)
        {
            var blob = (CloudBlockBlob)context.UserState;
            // The cast relies on BeginExecute having stored a CloudBlockBlob in UserState for this
            // execution.
            return blob.EndBreakLease(result);
        }
    }
}
