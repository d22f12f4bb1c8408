/*
 * Replaces the id of an existing lease on a block blob with a new one as an asynchronous workflow
 * activity, returning the id that storage reports. BeginExecute resolves the account, builds the
 * blob reference and saves it in UserState. It then sends the change request, guarded by an access
 * condition on the current lease id, and EndExecute retrieves the saved blob to finish. An HTTP
 * 409 Conflict is swallowed: the activity sleeps for RetryTime and returns null, so a null result
 * means the id was not changed.
 */
using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary.Activities
{
    public sealed class ChangeLeaseBlob : AsyncCodeActivity<string>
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
        /// The id the lease should carry after the change; on success this is the value the
        /// activity returns.
        /// </summary>
        [RequiredArgument]
        [DefaultValue(null)]
        [Category("CloudBlob")]
        public InArgument<string> ProposedLeaseId { get; set; }

        /// <summary>
        /// Current lease id, sent as a lease access condition; the request only succeeds if it
        /// matches the blob's active lease.
        /// </summary>
        [RequiredArgument]
        [Category("CloudBlob")]
        [DefaultValue(null)]
        public InArgument<string> LeaseId { get; set; }

        /// <summary>
        /// Pause taken in EndExecute after a conflict, before null is returned; it is zero by
        /// default.
        /// </summary>
        [RequiredArgument]
        [Category("CloudBlob")]
        [DefaultValue("00:00:00")]
        public InArgument<TimeSpan> RetryTime { get; set; }

        public ChangeLeaseBlob()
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

            var proposedLeaseIdArgument = new RuntimeArgument("ProposedLeaseId", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(ProposedLeaseId, proposedLeaseIdArgument);

            // Bound without the required flag, unlike the four arguments above it.
            var retryTimeArgument = new RuntimeArgument("RetryTime", typeof(TimeSpan), ArgumentDirection.In);
            metadata.Bind(RetryTime, retryTimeArgument);

            // This collection replaces the activity's argument set, so each InArgument property
            // must appear here to be bound at run time.
            metadata.SetArgumentsCollection(new Collection<RuntimeArgument>
                                                {
                                                    configurationNameArgument,
                                                    blobAddressArgument,
                                                    leaseIdArgument,
                                                    proposedLeaseIdArgument,
                                                    retryTimeArgument
                                                });
        }

        protected override IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state)
        {
            var cloudStorageAccount = StorageAccountHelper.GetCloudStorageAccount(ConfigurationName.Get(context));
            var cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();
            var blob = cloudBlobClient.GetBlockBlobReference(BlobAddress.Get(context));
            // Kept in UserState because EndExecute runs in a separate callback and must finish the
            // request on the same blob object.
            context.UserState = blob;
            return blob.BeginChangeLease(ProposedLeaseId.Get(context),
                                              AccessCondition.GenerateLeaseCondition(LeaseId.Get(context)),
                                              callback, state);
        }

        protected override string EndExecute(AsyncCodeActivityContext context, IAsyncResult result)
        {
            var blob = (CloudBlockBlob)context.UserState;
            try
            {
                return blob.EndChangeLease(result);
            }
            catch (StorageException se)
            {
                // Only HTTP 409 is absorbed; other storage failures are rethrown unchanged and
                // fault the activity.
                if (se.RequestInformation.HttpStatusCode == (int)System.Net.HttpStatusCode.Conflict)
                {
                    Trace.WriteLine(string.Format("AcquireLease conflict - sleeping for {0}]", RetryTime.Get(context)));
                    // Blocks the completing thread; with a RetryTime of 00:00:10, the activity
                    // finishes ten seconds later with a null result.
                    Thread.Sleep(RetryTime.Get(context));
                    return null;
                }
                throw;
            }
            
        }
    }
}
