/*
 * Stand-in for the workflow runtime of the .NET Framework's System.Activities (WF4), which Mono
 * lacks and no package registry serves. It holds only what the lease activities call and what a
 * host needs to run them, under the framework's names, and really runs them: see WorkflowRun.
 */
using System.Activities.Hosting;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Activities
{
    public abstract class Activity
    {
        // What CacheMetadata said in the current run.
        internal Collection<RuntimeArgument> runtimeArguments;
        internal IList<Activity> children;

        internal abstract void InternalCacheMetadata(WorkflowRun run);

        internal abstract void InternalExecute(ActivityInstance instance);

        // The Result argument that the runtime adds when CacheMetadata leaves it out.
        internal virtual RuntimeArgument ResultArgument()
        {
            return null;
        }
    }

    public abstract class Activity<TResult> : Activity
    {
        public OutArgument<TResult> Result { get; set; }

        internal override RuntimeArgument ResultArgument()
        {
            if (Result == null) Result = new OutArgument<TResult>();
            return new RuntimeArgument("Result", typeof(TResult), ArgumentDirection.Out) { binding = Result };
        }
    }

    public abstract class AsyncCodeActivity : Activity
    {
        protected virtual void CacheMetadata(CodeActivityMetadata metadata)
        {
        }

        protected abstract IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state);

        protected abstract void EndExecute(AsyncCodeActivityContext context, IAsyncResult result);

        internal override void InternalCacheMetadata(WorkflowRun run)
        {
            CacheMetadata(new CodeActivityMetadata(this));
        }

        internal override void InternalExecute(ActivityInstance instance)
        {
            var context = new AsyncCodeActivityContext(instance);
            EndExecute(context, BeginAndWait(callback => BeginExecute(context, callback, null)));
        }

        // Begins the work and holds the workflow's thread until its callback has been called.
        internal static IAsyncResult BeginAndWait(Func<AsyncCallback, IAsyncResult> begin)
        {
            using (var done = new System.Threading.ManualResetEvent(false))
            {
                var result = begin(r => done.Set());
                done.WaitOne();
                return result;
            }
        }
    }

    public abstract class AsyncCodeActivity<TResult> : Activity<TResult>
    {
        protected virtual void CacheMetadata(CodeActivityMetadata metadata)
        {
        }

        protected abstract IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state);

        protected abstract TResult EndExecute(AsyncCodeActivityContext context, IAsyncResult result);

        internal override void InternalCacheMetadata(WorkflowRun run)
        {
            CacheMetadata(new CodeActivityMetadata(this));
        }

        internal override void InternalExecute(ActivityInstance instance)
        {
            var context = new AsyncCodeActivityContext(instance);
            Result.Set(context, EndExecute(context, AsyncCodeActivity.BeginAndWait(callback => BeginExecute(context, callback, null))));
        }
    }

    public abstract class NativeActivity<TResult> : Activity<TResult>
    {
        protected virtual bool CanInduceIdle
        {
            get { return false; }
        }

        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
        }

        protected abstract void Execute(NativeActivityContext context);

        internal override void InternalCacheMetadata(WorkflowRun run)
        {
            CacheMetadata(new NativeActivityMetadata(this, run));
        }

        internal override void InternalExecute(ActivityInstance instance)
        {
            Execute(new NativeActivityContext(instance));
        }
    }

    public sealed class ActivityInstance
    {
        internal readonly WorkflowRun run;
        internal readonly ActivityInstance parent;
        internal readonly CompletionCallback onCompleted;
        internal readonly FaultCallback onFaulted;
        // The values of the arguments that are not bound to a variable that outlives this instance.
        internal readonly Dictionary<Argument, object> values = new Dictionary<Argument, object>();
        // Children scheduled and not yet completed.
        internal int pending;

        internal ActivityInstance(WorkflowRun run, Activity activity, ActivityInstance parent, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            this.run = run;
            Activity = activity;
            this.parent = parent;
            this.onCompleted = onCompleted;
            this.onFaulted = onFaulted;
        }

        public Activity Activity { get; }
    }

    public delegate void CompletionCallback(NativeActivityContext context, ActivityInstance completedInstance);

    public delegate void FaultCallback(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom);
}
