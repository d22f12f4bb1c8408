/*
 * A short workflow host for the lease activities on one blob, given relative to the account that
 * the App.config setting names: it writes an event stream to the blob, runs a LeaseBlobScope whose
 * child renews the scope's lease, then takes a lease, marks an event completed and releases it.
 */
using System;
using System.Activities;
using System.Linq;
using WelvaLix.AzureLeaseBlob.ActivityLibrary;
using WelvaLix.AzureLeaseBlob.ActivityLibrary.Activities;

namespace WelvaLix.AzureLeaseBlob.ActivityLibrary.Example
{
    public static class Program
    {
        /// <summary>
        /// Both the scope and AcquireLeaseBlob ask for this lease length. Fifteen seconds is the
        /// shortest finite lease that Blob storage grants.
        /// </summary>
        private static readonly TimeSpan LeaseTime = TimeSpan.FromSeconds(15);

        public static int Main(string[] args)
        {
            // The exit code is 2 for wrong usage, 1 when another holder has the lease, and 0 on
            // success.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: WelvaLix.AzureLeaseBlobActivityLibrary.Example container/blob");
                return 2;
            }
            var address = args[0];
            // The container is created first so that the first write to the blob can succeed.
            var blob = CloudBlockBlobExtensions.BlobClient("Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString").GetBlockBlobReference(address);
            blob.Container.CreateIfNotExists();

            // Event 1.0 has no prev, so it is the stream's root. After both links, its next is
            // "1.01 | 1.02".
            var stream = EventStreamProcess.Create("example", "1")
                .Add(new EventP { Name = "process", Id = "1.0", Status = "inprocess" })
                .AddAndLink(new EventP { Name = "step", Id = "1.01", Status = "inprocess" }, "1.0")
                .AddAndLink(new EventP { Name = "step", Id = "1.02", Status = "inprocess" }, "1.0");
            // No lease is held yet, so the write passes null as the lease id.
            blob.FromXml(stream.EventStream, null);
            Console.WriteLine("Wrote the event stream to " + blob.Uri);

            // This one variable carries the lease id: the scope writes it through its
            // InOutArgument, and the child renew reads it as an InArgument. It must be added to
            // scope.Variables so that it is declared for the run.
            var leaseId = new Variable<string>();
            var scope = new LeaseBlobScope
            {
                BlobAddress = address,
                ProposedLeaseId = Guid.NewGuid().ToString(),
                LeaseTime = LeaseTime,
                LeaseId = new InOutArgument<string>(leaseId)
            };
            scope.Variables.Add(leaseId);
            scope.Activities.Add(new RenewLeaseBlob { BlobAddress = address, LeaseId = new InArgument<string>(leaseId) });
            Console.WriteLine("LeaseBlobScope renewed and released lease " + WorkflowInvoker.Invoke(scope)["LeaseId"]);

            var acquire = new AcquireLeaseBlob
            {
                BlobAddress = address,
                ProposedLeaseId = Guid.NewGuid().ToString(),
                LeaseTime = LeaseTime,
                RetryTime = TimeSpan.FromSeconds(1)
            };
            // A null Result means the lease was not taken, which the next check treats as another
            // holder having it.
            var acquired = (string)WorkflowInvoker.Invoke(acquire)["Result"];
            if (acquired == null)
            {
                Console.Error.WriteLine("AcquireLeaseBlob: another holder has the lease");
                return 1;
            }
            Console.WriteLine("AcquireLeaseBlob took lease " + acquired);

            var read = new EventStreamProcess(blob.ToXml(acquired));
            Console.WriteLine("Events before the update: " + Statuses(read));
            // Completing 1.01 leaves 1.02 inprocess, so Update stops at 1.0 and the stream status
            // printed at the end stays inprocess.
            read.Update(read.MustSelect(EventStreamProcess.SelectEventInprocess, "step", "1.01"), "status", "completed");
            Console.WriteLine("Events after the update:  " + Statuses(read));
            // The stream is written back under the acquired lease before the lease is released.
            blob.FromXml(read.EventStream, acquired);

            WorkflowInvoker.Invoke(new ReleaseLeaseBlob { BlobAddress = address, LeaseId = acquired });
            Console.WriteLine("ReleaseLeaseBlob released lease " + acquired);
            Console.WriteLine("Stream status: " + read.GetStreamStatus());
            return 0;
        }

        private static string Statuses(EventStreamProcess stream)
        {
            // Produces one entry per Event, in document order.
            return string.Join(", ", stream.EventStream.Elements("Event").Select(e => e.FromXml()).Select(e => e.FullName() + " " + e.Status));
        }
    }
}
