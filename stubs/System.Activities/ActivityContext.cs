// Part of the System.Activities stand-in: see Activity.cs.
namespace System.Activities
{
    public class ActivityContext
    {
        internal readonly ActivityInstance instance;

        internal ActivityContext(ActivityInstance instance)
        {
            this.instance = instance;
        }

        // An in argument holds the value it had when its activity started; an in-out or out
        // argument bound to a variable reads and writes that variable.
        internal object GetValue(Argument argument)
        {
            return argument.variable != null && !(argument is InArgument) ? GetValue(argument.variable) : instance.values[argument];
        }

        internal void SetValue(Argument argument, object value)
        {
            if (argument.variable != null && !(argument is InArgument)) SetValue(argument.variable, value);
            else instance.values[argument] = value;
        }

        internal object GetValue(Variable variable)
        {
            object value;
            if (!instance.run.environment.TryGetValue(variable, out value))
                throw new InvalidOperationException("The variable '" + variable.Name + "' is not declared in this workflow.");
            return value;
        }

        internal void SetValue(Variable variable, object value)
        {
            GetValue(variable);
            instance.run.environment[variable] = value;
        }
    }

    public sealed class AsyncCodeActivityContext : ActivityContext
    {
        internal AsyncCodeActivityContext(ActivityInstance instance) : base(instance)
        {
        }

        public object UserState { get; set; }
    }

    public class NativeActivityContext : ActivityContext
    {
        internal NativeActivityContext(ActivityInstance instance) : base(instance)
        {
        }

        // The child runs once the activity's Execute or the callback that scheduled it returns.
        public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted = null, FaultCallback onFaulted = null)
        {
            if (!instance.Activity.children.Contains(activity))
                throw new InvalidOperationException("Only an activity's own children can be scheduled.");
            var child = new ActivityInstance(instance.run, activity, instance, onCompleted, onFaulted);
            instance.pending++;
            // Children scheduled here run in the order they were scheduled, because this stub
            // queues them first in, first out; the WF4 scheduler runs the most recently scheduled
            // work first.
            instance.run.Schedule(child);
            return child;
        }
    }

    public sealed class NativeActivityFaultContext : NativeActivityContext
    {
        internal bool handled;

        internal NativeActivityFaultContext(ActivityInstance instance) : base(instance)
        {
        }

        public void HandleFault()
        {
            handled = true;
        }
    }
}
