// Part of the System.Activities stand-in: see Activity.cs.
using System.Activities.Hosting;
using System.Collections.Generic;

namespace System.Activities
{
    public sealed class WorkflowInvoker
    {
        public static IDictionary<string, object> Invoke(Activity workflow)
        {
            return Invoke(workflow, null);
        }

        // Runs the workflow to its end on the calling thread and returns its outputs by name.
        public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs)
        {
            return new WorkflowRun().Run(workflow, inputs ?? new Dictionary<string, object>());
        }
    }
}

namespace System.Activities.Hosting
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Runtime.ExceptionServices;

    // One run of a workflow: its variables and the queue of work on the workflow's thread.
    internal sealed class WorkflowRun
    {
        internal readonly Dictionary<Variable, object> environment = new Dictionary<Variable, object>();
        private readonly Queue<Action> work = new Queue<Action>();
        private Exception fault;

        internal IDictionary<string, object> Run(Activity workflow, IDictionary<string, object> inputs)
        {
            Prepare(workflow, inputs);
            var root = new ActivityInstance(this, workflow, null, null, null);
            Execute(root, inputs);
            while (fault == null && work.Count > 0) work.Dequeue()();
            if (fault != null) ExceptionDispatchInfo.Capture(fault).Throw();

            var context = new ActivityContext(root);
            return workflow.runtimeArguments
                .Where(a => a.direction != ArgumentDirection.In && a.binding != null)
                .ToDictionary(a => a.name, a => context.GetValue(a.binding));
        }

        internal void Declare(Variable variable)
        {
            environment[variable] = variable.InitialValue();
        }

        internal void Schedule(ActivityInstance child)
        {
            work.Enqueue(() => Execute(child, null));
        }

        // Takes each activity's metadata and refuses a required argument that has no value,
        // before any activity runs. The root's arguments may come from the inputs.
        private void Prepare(Activity activity, IDictionary<string, object> inputs)
        {
            activity.runtimeArguments = new Collection<RuntimeArgument>();
            activity.children = new List<Activity>();
            activity.InternalCacheMetadata(this);
            var result = activity.ResultArgument();
            if (result != null && activity.runtimeArguments.All(a => a.name != result.name)) activity.runtimeArguments.Add(result);

            foreach (var argument in activity.runtimeArguments)
            {
                var binding = argument.binding;
                if (argument.isRequired && (binding == null || binding.variable == null && !binding.hasConstant) &&
                    (inputs == null || !inputs.ContainsKey(argument.name)))
                    throw new ArgumentException("'" + activity.GetType().Name + "': Value for a required activity argument '" + argument.name + "' was not supplied.");
            }
            foreach (var child in activity.children) Prepare(child, null);
        }

        private void Execute(ActivityInstance instance, IDictionary<string, object> inputs)
        {
            Run(instance, () =>
            {
                var context = new ActivityContext(instance);
                foreach (var argument in instance.Activity.runtimeArguments.Where(a => a.binding != null))
                {
                    var binding = argument.binding;
                    object input;
                    if (inputs != null && inputs.TryGetValue(argument.name, out input)) context.SetValue(binding, input);
                    else if (binding.variable == null) instance.values[binding] = binding.hasConstant ? binding.constant : Default(argument.type);
                    else if (binding is InArgument) instance.values[binding] = context.GetValue(binding.variable);
                }
                instance.Activity.InternalExecute(instance);
            });
        }

        // Runs the activity's own code; a throw faults the activity, else it completes when it
        // has no child left to run.
        private void Run(ActivityInstance instance, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Fault(instance, exception, instance);
                return;
            }
            if (instance.pending > 0 || instance.parent == null) return;
            var parent = instance.parent;
            work.Enqueue(() => Run(parent, () =>
            {
                parent.pending--;
                instance.onCompleted?.Invoke(new NativeActivityContext(parent), instance);
            }));
        }

        // The parent's fault callback sees the fault first; unless it handles it, the fault goes
        // on to the parent's parent, and out of the root as the exception that was thrown.
        private void Fault(ActivityInstance instance, Exception exception, ActivityInstance source)
        {
            var parent = instance.parent;
            if (parent == null)
            {
                fault = exception;
                return;
            }
            var context = new NativeActivityFaultContext(parent);
            parent.pending--;
            try
            {
                instance.onFaulted?.Invoke(context, exception, source);
            }
            catch (Exception callbackException)
            {
                Fault(parent, callbackException, parent);
                return;
            }
            if (context.handled) Run(parent, delegate { });
            else Fault(parent, exception, source);
        }

        private static object Default(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
