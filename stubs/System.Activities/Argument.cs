// Part of the System.Activities stand-in: see Activity.cs.
using System.Activities.Hosting;
using System.Collections.ObjectModel;

namespace System.Activities
{
    public enum ArgumentDirection
    {
        In,
        Out,
        InOut
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    // An argument's value: a constant, or a variable of the workflow.
    public abstract class Argument
    {
        internal Variable variable;
        internal bool hasConstant;
        internal object constant;
    }

    public abstract class InArgument : Argument
    {
    }

    public sealed class InArgument<T> : InArgument
    {
        // No value of its own: the root's inputs may give one.
        public InArgument()
        {
        }

        public InArgument(T constValue)
        {
            hasConstant = true;
            constant = constValue;
        }

        public InArgument(Variable variable)
        {
            this.variable = variable;
        }

        public static implicit operator InArgument<T>(T constValue)
        {
            return new InArgument<T>(constValue);
        }

        public T Get(ActivityContext context)
        {
            return (T)context.GetValue(this);
        }
    }

    /// <summary>
    /// Unlike System.Activities, which gives InOutArgument&lt;T&gt; a parameterless constructor,
    /// this stub can only build one from a Variable&lt;T&gt;.
    /// </summary>
    public sealed class InOutArgument<T> : Argument
    {
        public InOutArgument(Variable<T> variable)
        {
            this.variable = variable;
        }

        public T Get(ActivityContext context)
        {
            return (T)context.GetValue(this);
        }

        public void Set(ActivityContext context, T value)
        {
            context.SetValue(this, value);
        }
    }

    public sealed class OutArgument<T> : Argument
    {
        public OutArgument()
        {
        }

        public OutArgument(Variable variable)
        {
            this.variable = variable;
        }

        public T Get(ActivityContext context)
        {
            return (T)context.GetValue(this);
        }

        public void Set(ActivityContext context, T value)
        {
            context.SetValue(this, value);
        }
    }

    public sealed class RuntimeArgument
    {
        internal readonly string name;
        internal readonly Type type;
        internal readonly ArgumentDirection direction;
        internal readonly bool isRequired;
        internal Argument binding;

        public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction)
            : this(name, argumentType, direction, false)
        {
        }

        public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction, bool isRequired)
        {
            this.name = name;
            type = argumentType;
            this.direction = direction;
            this.isRequired = isRequired;
        }
    }

    public abstract class Variable
    {
        public string Name { get; set; }

        internal abstract object InitialValue();
    }

    public sealed class Variable<T> : Variable
    {
        public T Get(ActivityContext context)
        {
            return (T)context.GetValue(this);
        }

        public void Set(ActivityContext context, T value)
        {
            context.SetValue(this, value);
        }

        // A handle variable holds a new handle in each run, any other its type's default.
        internal override object InitialValue()
        {
            return typeof(Handle).IsAssignableFrom(typeof(T)) ? Activator.CreateInstance<T>() : default(T);
        }
    }

    public abstract class Handle
    {
    }

    public class NoPersistHandle : Handle
    {
        private bool entered;

        // Nothing is persisted here, so the zone is only marked.
        public void Enter(NativeActivityContext context)
        {
            entered = true;
        }

        public void Exit(NativeActivityContext context)
        {
            if (!entered) throw new InvalidOperationException("Exit was called without Enter.");
            entered = false;
        }
    }

    public struct CodeActivityMetadata
    {
        private readonly Activity activity;

        internal CodeActivityMetadata(Activity activity)
        {
            this.activity = activity;
        }

        public void Bind(Argument binding, RuntimeArgument argument)
        {
            argument.binding = binding;
        }

        public void SetArgumentsCollection(Collection<RuntimeArgument> arguments)
        {
            activity.runtimeArguments = arguments;
        }
    }

    public struct NativeActivityMetadata
    {
        private readonly Activity activity;
        private readonly WorkflowRun run;

        internal NativeActivityMetadata(Activity activity, WorkflowRun run)
        {
            this.activity = activity;
            this.run = run;
        }

        public void Bind(Argument binding, RuntimeArgument argument)
        {
            argument.binding = binding;
        }

        public void SetArgumentsCollection(Collection<RuntimeArgument> arguments)
        {
            activity.runtimeArguments = arguments;
        }

        public void SetChildrenCollection(Collection<Activity> children)
        {
            activity.children = children;
        }

        public void SetVariablesCollection(Collection<Variable> variables)
        {
            foreach (var variable in variables) run.Declare(variable);
        }

        public void AddImplementationVariable(Variable variable)
        {
            run.Declare(variable);
        }
    }
}
