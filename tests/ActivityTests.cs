/*
 * Runs the lease activities and the LeaseBlobScope on real blobs through WorkflowInvoker, which
 * readies every activity, runs it to its end on the calling thread and returns its outputs by
 * name, so "Result" and "LeaseId" are read from that dictionary. Each test first creates its own
 * blob through TestBlob, so the tests share no lease state. LeaseBlobScope is built with its
 * LeaseId bound to a variable that the children also use. This lets one test check that an id a
 * child changes is the id the scope releases with.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using WelvaLix.AzureLeaseBlob.ActivityLibrary.Activities;
using Xunit;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary.Tests
{
    public class LeaseActivityTests
    {
        /// <summary>
        /// The direct leases and the activities' LeaseTime both use this value, so every lease in
        /// these tests has the same length.
        /// </summary>
        private static readonly TimeSpan LeaseTime = TimeSpan.FromSeconds(15);

        private static string Lease(string address)
        {
            // No proposed id is passed, so the id returned is the one the service assigns. The
            // tests use it as the current holder's id.
            return TestBlob.Client.GetBlockBlobReference(address).AcquireLease(LeaseTime, null);
        }

        private static AcquireLeaseBlob Acquire(string address, string proposedLeaseId)
        {
            // A RetryTime of one second is what the conflict test times against.
            return new AcquireLeaseBlob
            {
                BlobAddress = address,
                ProposedLeaseId = proposedLeaseId,
                LeaseTime = LeaseTime,
                RetryTime = TimeSpan.FromSeconds(1)
            };
        }

        [Fact]
        public void AcquireLeaseBlobGivesTheLeaseIdThenNullAfterSleepingOnAConflict()
        {
            var address = TestBlob.Create();
            var proposed = Guid.NewGuid().ToString();
            // The blob is free, so the first acquire takes the lease and its Result is exactly the
            // proposed id.
            Assert.Equal(proposed, WorkflowInvoker.Invoke(Acquire(address, proposed))["Result"]);

            var watch = Stopwatch.StartNew();
            // The blob is now leased for 15 s under another id. The second acquire is expected to
            // give null, and only after at least RetryTime has passed.
            Assert.Null(WorkflowInvoker.Invoke(Acquire(address, Guid.NewGuid().ToString()))["Result"]);
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void RenewLeaseBlobRenewsOnlyTheLeaseItIsGiven()
        {
            var address = TestBlob.Create();
            var leaseId = Lease(address);
            // Renewing with the holder's id must not throw. The random id in the next call makes
            // the service refuse, and that refusal surfaces as a StorageException.
            WorkflowInvoker.Invoke(new RenewLeaseBlob { BlobAddress = address, LeaseId = leaseId });
            Assert.Throws<StorageException>(() => WorkflowInvoker.Invoke(new RenewLeaseBlob { BlobAddress = address, LeaseId = Guid.NewGuid().ToString() }));
        }

        [Fact]
        public void ChangeLeaseBlobGivesTheNewIdOrNullForAWrongCurrentId()
        {
            var address = TestBlob.Create();
            var proposed = Guid.NewGuid().ToString();
            var change = new ChangeLeaseBlob { BlobAddress = address, LeaseId = Lease(address), ProposedLeaseId = proposed };
            Assert.Equal(proposed, WorkflowInvoker.Invoke(change)["Result"]);
            // The renew succeeds only if the blob's lease now carries the proposed id, so it shows
            // the change took effect on the service and not just in Result.
            TestBlob.Client.GetBlockBlobReference(address).RenewLease(AccessCondition.GenerateLeaseCondition(proposed));

            change.LeaseId = Guid.NewGuid().ToString();
            change.ProposedLeaseId = Guid.NewGuid().ToString();
            change.RetryTime = TimeSpan.Zero;
            // The current id no longer matches the lease, so the expected Result is null;
            // RetryTime is set to zero for this run.
            Assert.Null(WorkflowInvoker.Invoke(change)["Result"]);
        }

        [Fact]
        public void ReleaseLeaseBlobFreesTheBlob()
        {
            var address = TestBlob.Create();
            WorkflowInvoker.Invoke(new ReleaseLeaseBlob { BlobAddress = address, LeaseId = Lease(address) });
            Assert.Equal(LeaseState.Available, TestBlob.LeaseState(address));
        }

        [Fact]
        public void BreakLeaseBlobGivesTheTimeLeft()
        {
            var address = TestBlob.Create();
            Lease(address);
            // The lease runs for 15 s and the break period asked for is 10 s. The time left must
            // fall between 1 and 10 s, and the blob must report Breaking rather than Available.
            var timeLeft = (TimeSpan)WorkflowInvoker.Invoke(new BreakLeaseBlob { BlobAddress = address, LeaseTime = TimeSpan.FromSeconds(10) })["Result"];
            Assert.InRange(timeLeft, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(10));
            Assert.Equal(LeaseState.Breaking, TestBlob.LeaseState(address));
        }
    }

    public class LeaseBlobScopeTests
    {
        // A scope whose LeaseId is the variable leaseId, declared among its Variables, and whose
        // LeaseTime comes from the input Timeout.
        private static LeaseBlobScope Scope(string address, Variable<string> leaseId, params Activity[] activities)
        {
            var scope = new LeaseBlobScope
            {
                BlobAddress = address,
                ProposedLeaseId = Guid.NewGuid().ToString(),
                LeaseTime = new InArgument<TimeSpan>(),
                LeaseId = new InOutArgument<string>(leaseId)
            };
            // Declaring leaseId in the scope's own Variables means the scope's LeaseId and every
            // child bound to leaseId read and write one value.
            scope.Variables.Add(leaseId);
            foreach (var activity in activities) scope.Activities.Add(activity);
            return scope;
        }

        private static IDictionary<string, object> Invoke(LeaseBlobScope scope)
        {
            // Without this input, the unbound LeaseTime is refused before anything runs; the last
            // test expects that message to name Timeout.
            return WorkflowInvoker.Invoke(scope, new Dictionary<string, object> { { "Timeout", TimeSpan.FromSeconds(15) } });
        }

        private static RenewLeaseBlob Renew(string address, Variable<string> leaseId)
        {
            return new RenewLeaseBlob { BlobAddress = address, LeaseId = new InArgument<string>(leaseId) };
        }

        [Fact]
        public void RunsTheChildrenInOrderUnderTheLeaseAndReleasesItWithTheIdItEndsWith()
        {
            var address = TestBlob.Create();
            var leaseId = new Variable<string>();
            var changed = Guid.NewGuid().ToString();
            var change = new ChangeLeaseBlob
            {
                BlobAddress = address,
                LeaseId = new InArgument<string>(leaseId),
                ProposedLeaseId = changed,
                Result = new OutArgument<string>(leaseId)
            };

            // ChangeLeaseBlob reads the scope's lease id from leaseId and writes the new id back
            // into it. Renew then works only if it sees that new id.
            var outputs = Invoke(Scope(address, leaseId, change, Renew(address, leaseId)));

            Assert.Equal(changed, outputs["LeaseId"]);
            Assert.Equal(TestBlob.Client.GetBlockBlobReference(address).Uri, ((CloudBlockBlob)outputs["Result"]).Uri);
            // Available proves the scope released the lease with the changed id. Releasing with
            // the id it first acquired would not match the lease.
            Assert.Equal(LeaseState.Available, TestBlob.LeaseState(address));
        }

        [Fact]
        public void WaitsForALeaseThatAnotherHolderIsBreaking()
        {
            var address = TestBlob.Create();
            // The null duration takes an infinite lease, and the break then ends it 3 s later. The
            // scope has to wait out that break before it can acquire.
            TestBlob.Client.GetBlockBlobReference(address).AcquireLease(null, null);
            TestBlob.Client.GetBlockBlobReference(address).BreakLease(TimeSpan.FromSeconds(3));
            var leaseId = new Variable<string>();

            var watch = Stopwatch.StartNew();
            Invoke(Scope(address, leaseId, Renew(address, leaseId)));
            // The check is 2 s, not 3, because the clock starts only after the break was
            // requested.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2));
            Assert.Equal(LeaseState.Available, TestBlob.LeaseState(address));
        }

        [Fact]
        public void ReleasesTheLeaseWhenAChildFaultsAndPassesTheFaultOn()
        {
            var address = TestBlob.Create();
            var faulting = new RenewLeaseBlob { BlobAddress = address, LeaseId = Guid.NewGuid().ToString() };
            // The renew with an unknown id faults inside the scope. The exception still comes out
            // of Invoke, and the blob is left Available, so the lease was released on the fault
            // path.
            Assert.Throws<StorageException>(() => Invoke(Scope(address, new Variable<string>(), faulting)));
            Assert.Equal(LeaseState.Available, TestBlob.LeaseState(address));
        }

        [Fact]
        public void TakesNoLeaseWithoutChildren()
        {
            // The blob doesn't exist, so taking a lease would fail.
            Assert.Null(Invoke(Scope("tests/missing", new Variable<string>()))["LeaseId"]);
        }

        [Fact]
        public void RefusesARequiredArgumentWithoutAValueBeforeRunning()
        {
            var leaseId = new Variable<string>();
            var scope = Scope(TestBlob.Create(), leaseId, Renew("tests/missing", leaseId));
            scope.BlobAddress = null;
            // Prepare checks every activity before any runs, so the child aimed at a missing blob
            // never runs. The error names the argument left without a value.
            Assert.Contains("BlobAddress", Assert.Throws<ArgumentException>(() => Invoke(scope)).Message);
            Assert.Contains("Timeout", Assert.Throws<ArgumentException>(() => WorkflowInvoker.Invoke(Scope("tests/missing", leaseId, Renew("tests/missing", leaseId)))).Message);
        }
    }
}
