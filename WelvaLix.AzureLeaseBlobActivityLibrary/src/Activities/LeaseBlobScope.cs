/*
 * Acquires a lease on a block blob, runs the child activities one at a time while the lease is
 * held, and releases the lease when the last child completes or any child faults. Execute resolves
 * the blob from ConfigurationName and BlobAddress and blocks until LockingBlob obtains a lease. It
 * then stores the lease ID in LeaseId and the blob in Result, and schedules the first child.
 * InternalExecute is the completion callback that walks the children in order using lastIndexHint,
 * and OnFaulted is the fault callback. Both end the scope by releasing the lease with the stored
 * LeaseId and leaving the no-persist zone entered in Execute.
 */
using WelvaLix.AzureLeaseBlob.ActivityLibrary;
using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary.Activities
{
    // A custom scope based activity. The scope completes when all children activities have finished executing.
    [System.Windows.Markup.ContentProperty("Activities")]
    public sealed class LeaseBlobScope : NativeActivity<CloudBlockBlob>
    {
        // Connection string of the cloud account to be used
        [System.ComponentModel.DefaultValue(@"Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString")]
        [RequiredArgument]
        [System.ComponentModel.Category("CloudBlob")]
        public InArgument<string> ConfigurationName { get; set; }

        // The full URI of the blob which should be accessed
        [System.ComponentModel.Category("CloudBlob")]
        [RequiredArgument]
        [System.ComponentModel.DefaultValue(null)]
        public InArgument<string> BlobAddress { get; set; }

        // The ID of the lease. It must be provided ONLY in case of using nested leases
        [RequiredArgument]
        [System.ComponentModel.DefaultValue(null)]
        [System.ComponentModel.Category("CloudBlob")]
        public InArgument<string> ProposedLeaseId { get; set; }

        // The ID of the lease. It must be provided ONLY in case of using nested leases
        [RequiredArgument]
        [System.ComponentModel.Category("CloudBlob")]
        [System.ComponentModel.DefaultValue(null)]
        public InOutArgument<string> LeaseId { get; set; }

        // A timeout before the lease should stop (15-60s or infinite)
        [System.ComponentModel.DefaultValue(null)]
        [System.ComponentModel.Category("CloudBlob")]
        [RequiredArgument]
        public InArgument<TimeSpan> LeaseTime { get; set; }

        /// <summary>
        /// Children run in collection order, one after another. The getter creates the collection
        /// on first use and throws when a null entry is added.
        /// </summary>
        [System.Windows.Markup.DependsOn("Variables")]
        [System.ComponentModel.Browsable(false)]
        public Collection<Activity> Activities
        {
            get
            {
                if (this.activities == null)
                {
                    this.activities = new ValidatingCollection<Activity>
                    {
                        // disallow null values
                        OnAddValidationCallback = delegate(Activity item)
                        {
                            if (item == null)
                            {
                                throw new Exception(nameof(item));
                            }
                        }
                    };
                }
                return this.activities;
            }
        }

        /// <summary>
        /// Variables declared here are visible to the children because CacheMetadata registers them
        /// with SetVariablesCollection. Null entries are rejected when added.
        /// </summary>
        public Collection<Variable> Variables
        {
            get
            {
                if (this.variables == null)
                {
                    this.variables = new ValidatingCollection<Variable>
                    {
                        // disallow null values
                        OnAddValidationCallback = delegate(Variable item)
                        {
                            if (item == null)
                            {
                                throw new Exception(nameof(item));
                            }
                        }
                    };
                }
                return this.variables;
            }
        }

        /// <summary>
        /// Creates the completion callback once so that every scheduled child reports back to
        /// InternalExecute, and prepares the handle variable that Execute and both callbacks share.
        /// </summary>
        public LeaseBlobScope()
        {
            ConfigurationName = "Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString";
            this.noPersistHandle = new Variable<NoPersistHandle>
            {
                Name = "NoPersistHandle"
            };
            this.onChildComplete = new CompletionCallback(this.InternalExecute);
        }

        // return true so that WF runtime knows to persist this activity so that the user can set a bookmark safely.
        // Unless this is set, the workflow is bound to be non-persistable.
        protected override bool CanInduceIdle
        {
            get
            {
                return true;
            }
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // So that we could perform actions in Execute(),we would like to create an implementation variable to 
            // persist a reference to our NoPersistScope. 
            metadata.AddImplementationVariable(this.noPersistHandle);

            // Registering the children, the variables and the index hint is what lets the runtime
            // schedule the children and keep per-instance state between callbacks.
            metadata.SetChildrenCollection(this.Activities);
            metadata.SetVariablesCollection(this.Variables);
            metadata.AddImplementationVariable(this.lastIndexHint);

            // Each argument is bound explicitly, and the whole set then replaces the argument
            // list, so the runtime sees the names given here.
            var configurationName = new RuntimeArgument("ConfigurationName", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(ConfigurationName, configurationName);

            var blobAddress = new RuntimeArgument("BlobAddress", typeof(string), ArgumentDirection.In, true);
            metadata.Bind(BlobAddress, blobAddress);

            // LeaseTime is registered under the runtime name Timeout.
            var timeout = new RuntimeArgument("Timeout", typeof(TimeSpan), ArgumentDirection.In, true);
            metadata.Bind(LeaseTime, timeout);

            var leaseId = new RuntimeArgument("LeaseId", typeof(string), ArgumentDirection.InOut, true);
            metadata.Bind(LeaseId, leaseId);

            // Registered as not required. When no proposed ID is given, null reaches AcquireLease
            // and the storage service chooses the lease ID.
            var proposedId = new RuntimeArgument("ProposedLeaseId", typeof(string), ArgumentDirection.In, false);
            metadata.Bind(ProposedLeaseId, proposedId);

            metadata.SetArgumentsCollection(new Collection<RuntimeArgument>()
            {
                configurationName,
                blobAddress,
                leaseId,
                timeout,
                proposedId
            });
        }

        protected override void Execute(NativeActivityContext context)
        {
            // With no children nothing happens: no lease is taken, LeaseId and Result stay unset,
            // and the scope completes at once.
            if (this.activities != null && this.Activities.Count > 0)
            {
                // persist the parent activity in order to correct compensate for unexpected shutdown in the middle of the scope execution.
                NoPersistHandle handle = this.noPersistHandle.Get(context);
                // Entering the no-persist zone keeps the workflow from being persisted while the
                // lease is held. InternalExecute or OnFaulted must call Exit to end it.
                handle.Enter(context);

                // Create acquiring of lease block blob
                CloudBlobClient client = StorageAccountHelper.GetCloudStorageAccount(ConfigurationName.Get(context)).CreateCloudBlobClient();
                CloudBlockBlob blob = client.GetBlockBlobReference(BlobAddress.Get(context));
                
                Func<CloudBlockBlob, TimeSpan, string, string> call = LockingBlob;
                // LockingBlob runs on a thread-pool thread, but WaitOne holds the workflow thread
                // until it returns, so Execute goes on only once a lease is held. An exception
                // thrown inside LockingBlob is rethrown here by EndInvoke.
                IAsyncResult result = call.BeginInvoke(blob, LeaseTime.Get(context), ProposedLeaseId.Get(context), null, null);

                result.AsyncWaitHandle.WaitOne();

                var leaseId = call.EndInvoke(result);

                // The callbacks read the ID back from LeaseId when releasing, so the release uses
                // whatever value the bound variable holds at that point.
                LeaseId.Set(context, leaseId);

                // Remember the lease for other operations
                Result.Set(context, blob);
                // Only the first child is scheduled here; InternalExecute schedules each later
                // child when the one before it completes.
                context.ScheduleActivity(Activities[0], onChildComplete, OnFaulted);
            }
        }
        /// <summary>
        /// Calls TryAcquireLease again and again until it returns a lease ID. A storage error other
        /// than a conflict ends the loop by propagating. The counter and start time feed only the
        /// trace line.
        /// </summary>
        private string LockingBlob(CloudBlockBlob blob, TimeSpan timeout, string proposedLeaseId)
        {
            int counter = 0;
            DateTime start = DateTime.Now;
            while (++counter > 0)
            {
                string leaseId = blob.TryAcquireLease(timeout, proposedLeaseId);
                // On a conflict it sleeps a random 750 to 2499 ms before retrying. Seeding each
                // Random from a new GUID gives every call its own sequence even when calls start
                // in the same instant.
                if (string.IsNullOrEmpty(leaseId))
                {
                    // Sleep anything between 750-2500ms
                    var delay = TimeSpan.FromMilliseconds(
                        new Random(Guid.NewGuid().GetHashCode()).Next(750, 2500)
                    );
                    Thread.Sleep(delay);
                }
                else
                {
                    Trace.WriteLine($"\tTryAcquireLease[{counter}, {DateTime.Now - start}ms]");
                    return leaseId;
                }
            }
            return null;
        }
        private void InternalExecute(NativeActivityContext context,
            ActivityInstance completedInstance)
        {
            // The hint normally equals the index of the child that just finished. For example,
            // after child 0 completes with hint 0, child 1 is scheduled and 1 is stored. When the
            // hint doesn't match, the index is looked up with IndexOf.
            int nextIndex = this.lastIndexHint.Get(context);
            if (nextIndex >= this.Activities.Count || this.Activities[nextIndex] != completedInstance.Activity)
            {
                nextIndex = this.Activities.IndexOf(completedInstance.Activity);
            }

            int indexToSchedule = nextIndex + 1;

            // After the last child the lease is released with the stored ID and the no-persist
            // zone is left, which lets the scope complete. The blob remains in Result.
            if (indexToSchedule >= this.Activities.Count)
            {
                // auto-release the blob lease
                Result.Get(context).ReleaseLease(AccessCondition.GenerateLeaseCondition(LeaseId.Get(context)));
                // allow for persisting at the end of NoPersistScope
                var handle = this.noPersistHandle.Get(context);
                handle.Exit(context);
            }
            else
            {
                Activity nextChild = this.Activities[indexToSchedule];
                context.ScheduleActivity(nextChild, onChildComplete,OnFaulted);
                this.lastIndexHint.Set(context, indexToSchedule);
            }
        }

        /// <summary>
        /// Runs when a child faults. The lease is released, persistence is allowed again, and the
        /// remaining children are never scheduled. The fault is not marked handled here, so it
        /// continues to propagate.
        /// </summary>
        private void OnFaulted(NativeActivityFaultContext context,
            Exception exception,
            ActivityInstance faultedInstance)
        {
            // auto-release the blob lease
            Result.Get(context).ReleaseLease(AccessCondition.GenerateLeaseCondition(LeaseId.Get(context)));
            // allow for persisting at the end of NoPersistScope
            var handle = this.noPersistHandle.Get(context);
            handle.Exit(context);
        }

        // Member data
        Variable<NoPersistHandle> noPersistHandle;
        Collection<Activity> activities;
        CompletionCallback onChildComplete;
        Collection<Variable> variables;
        /// <summary>
        /// Index of the child that is running; its default of 0 matches the first child, which
        /// Execute schedules.
        /// </summary>
        Variable<int> lastIndexHint = new Variable<int>();
    }
}
