// Stand-in of the host's processing API, written from the nodes' calls: the node base class with
// its parameters, logging and finished event, the node attributes and the workflow that hands out
// the study and its analysis extensions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Parameters;
using Thermo.Magellan.Processing.Parameters.Attributes;
using Thermo.Magellan.Processing.Workflows.Enums;
using Thermo.Magellan.StudyManagement.DataObjects;

namespace Thermo.Magellan.BL.Data
{
    /// <summary>
    /// The data types that a finished node hands on are not kept by this stand-in.
    /// </summary>
    public class ResultsArguments : EventArgs
    {
        public ResultsArguments(IEnumerable<string> dataTypes)
        {
        }
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public interface IProcessingNode
    {
    }

    public interface IReprocessing
    {
        bool IsReprocessing { get; set; }
    }

    public class ProcessingServices
    {
        public CurrentWorkflow CurrentWorkflow { get; set; }
    }

    public class CurrentWorkflow
    {
        private readonly Workflow workflow;

        public CurrentWorkflow(Workflow workflow)
        {
            this.workflow = workflow;
        }

        public Workflow GetWorkflow()
        {
            return this.workflow;
        }
    }

    public class Workflow
    {
        public AnalysisDefinition AnalysisDefinition { get; set; }
    }

    public class AnalysisDefinition
    {
        public StudyDefinition StudyDefinition { get; set; }
        public List<object> AnalysisDefinitionExtensions { get; set; } = new List<object>();
    }
}

namespace Thermo.Magellan.Processing.Workflows
{
    /// <summary>
    /// The host creates the node, hands in its services, id and scratch folder, then calls its
    /// steps; a node that fires its finished event starts the nodes after it.
    /// </summary>
    public abstract class ProcessingNode : IProcessingNode
    {
        protected ProcessingNode()
        {
            // Every parameter field holds its attribute's default value until the host sets another.
            foreach (var field in this.GetType().GetFields())
            {
                var attribute = field.GetCustomAttribute<ParameterAttribute>();
                if (attribute != null)
                {
                    field.SetValue(this, attribute.CreateParameter(attribute.DefaultValue));
                }
            }
        }

        public event EventHandler<ResultsArguments> ProcessingFinished;

        public ProcessingServices ProcessingServices { get; set; }
        public IEntityDataService EntityDataService { get; set; }
        public int ProcessingNodeID { get; set; }
        public string NodeScratchDirectory { get; set; }
        public ProcessingNodeAttribute ProcessingNodeInfo => this.GetType().GetCustomAttribute<ProcessingNodeAttribute>();

        public virtual void OnNodeInitialized()
        {
        }

        public virtual void OnAllParentNodesFinished()
        {
        }

        public virtual void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
        }

        protected void FireProcessingFinishedEvent(ResultsArguments eventArgs)
        {
            this.ProcessingFinished?.Invoke(this, eventArgs);
        }

        // The flag of each message call is not used by this stand-in: every message goes to
        // standard error with its level.
        protected void SendAndLogMessage(string message, bool flag = false) => Log("INFO", message);
        protected void SendAndLogTemporaryMessage(string message, bool flag = false) => Log("INFO", message);
        protected void SendAndLogWarningMessage(string message, bool flag = false) => Log("WARNING", message);
        protected void SendAndLogErrorMessage(string message) => Log("ERROR", message);

        private static void Log(string level, string message)
        {
            Console.Error.WriteLine($"{level}: {message}");
        }
    }

    // The arguments that the node attributes take and no caller reads are not kept.
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid)
        {
        }

        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string WorkflowType { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequiredAnalysisExtensionAttribute : Attribute
    {
        public RequiredAnalysisExtensionAttribute(Type extensionType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeConstraintsAttribute : Attribute
    {
        public UsageConstraint UsageConstraint { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAppearanceAttribute : Attribute
    {
        public string ImageSmallSource { get; set; }
        public string ImageLargeSource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ConnectionPointDataContractAttribute : Attribute
    {
        public ConnectionPointDataContractAttribute(string connectionPoint, string dataType)
        {
        }

        public string[] DataTypeAttributes { get; set; }
    }
}

namespace Thermo.Magellan.Processing.Workflows.Enums
{
    public enum UsageConstraint
    {
        None,
        Everywhere
    }
}

namespace Thermo.Magellan.Processing.Workflows.Legal
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PublisherInformationAttribute : Attribute
    {
        public string Publisher { get; set; }
    }
}

namespace Thermo.Magellan.Processing.Parameters
{
    public class SimpleSelectionParameter<T>
    {
        public T Value { get; set; }
    }

    public class StringParameter
    {
        public string Value { get; set; }
    }

    public class MultilineStringParameter
    {
        public string Value { get; set; }

        public IEnumerable<string> ValueLines => (this.Value ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
    }

    public class DoubleParameter
    {
        public double Value { get; set; }
    }

    public class BooleanParameter
    {
        public bool Value { get; set; }
    }

    /// <summary>
    /// Value holds a member of the attribute's underlying enum type.
    /// </summary>
    public class EnumParameter
    {
        public object Value { get; set; }
    }
}

namespace Thermo.Magellan.Processing.Parameters.Attributes
{
    /// <summary>
    /// Describes a parameter field and makes its value from text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public abstract class ParameterAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string DefaultValue { get; set; }
        public bool ValueRequired { get; set; }
        public bool IsAdvanced { get; set; }
        public bool IsConfig { get; set; }
        public int Position { get; set; }

        public abstract object CreateParameter(string value);
    }

    public class StringSelectionParameterAttribute : ParameterAttribute
    {
        public string[] SelectionValues { get; set; }

        public override object CreateParameter(string value) => new SimpleSelectionParameter<string> { Value = value };
    }

    public class StringParameterAttribute : ParameterAttribute
    {
        public override object CreateParameter(string value) => new StringParameter { Value = value };
    }

    public class MultilineStringParameterAttribute : ParameterAttribute
    {
        public string EditorGuid { get; set; }

        public override object CreateParameter(string value) => new MultilineStringParameter { Value = value };
    }

    public class DoubleParameterAttribute : ParameterAttribute
    {
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }

        public override object CreateParameter(string value) => new DoubleParameter { Value = double.Parse(value, CultureInfo.InvariantCulture) };
    }

    public class BooleanParameterAttribute : ParameterAttribute
    {
        public override object CreateParameter(string value) => new BooleanParameter { Value = bool.Parse(value) };
    }

    public class EnumParameterAttribute : ParameterAttribute
    {
        public Type UnderlyingType { get; set; }

        public override object CreateParameter(string value) => new EnumParameter { Value = Enum.Parse(this.UnderlyingType, value) };
    }
}
