// Stand-in for the host platform (DecisionsFramework): a flow engine that runs registered flows
// synchronously, and the step and data types the module's steps use, with only the members the
// module calls and the least the host's part needs to drive them. Not the host's own code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DecisionsFramework.Design.Flow.Mapping;

namespace DecisionsFramework.Design.Flow
{
    /// <summary>
    /// A flow the host registered: its steps are one method over the flow's data.
    /// </summary>
    public class Flow
    {
        private Action<FlowStateData> steps;

        public Flow(string id, Action<FlowStateData> steps)
        {
            Id = id;
            this.steps = steps;
        }

        public string Id { get; private set; }

        internal void Run(FlowStateData data)
        {
            steps(data);
        }
    }

    public static class FlowEngine
    {
        private static Dictionary<string, Flow> FLOWS = new Dictionary<string, Flow>();

        public static void Register(Flow flow)
        {
            lock (FLOWS)
            {
                FLOWS[flow.Id] = flow;
            }
        }

        public static Flow GetFlow(string flowId)
        {
            lock (FLOWS)
            {
                Flow flow;
                return FLOWS.TryGetValue(flowId, out flow) ? flow : null;
            }
        }

        /// <summary>
        /// Runs the flow on the calling thread; an exception in the flow reaches the caller.
        /// </summary>
        public static void Start(Flow flow, FlowStateData data)
        {
            flow.Run(data);
        }
    }

    public class FlowStateData
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();

        public FlowStateData(KeyValuePairDataStructure[] data)
        {
            foreach (KeyValuePairDataStructure pair in data)
            {
                values[pair.Key] = pair.Value;
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
        }
    }

    public interface ISyncStep
    {
        ResultData Run(StepStartData data);
    }

    public abstract class BaseFlowAwareStep : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public abstract OutcomeScenarioData[] OutcomeScenarios { get; }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// The inputs a step is run with, by input name.
    /// </summary>
    public class StepStartData
    {
        public StepStartData(Dictionary<string, object> data)
        {
            Data = data;
        }

        public Dictionary<string, object> Data { get; private set; }

        public object this[string key]
        {
            get { return Data[key]; }
        }

        public bool ContainsKey(string key)
        {
            return Data.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return Data.TryGetValue(key, out value);
        }
    }

    public class ResultData
    {
        public ResultData(string exitPointName)
        {
            ExitPointName = exitPointName;
        }

        public string ExitPointName { get; private set; }
    }

    public class OutcomeScenarioData
    {
        public OutcomeScenarioData(string name) { }
    }
}

namespace DecisionsFramework.Design.Flow.Mapping
{
    public class KeyValuePairDataStructure
    {
        public KeyValuePairDataStructure(string key, object value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }

        public object Value { get; private set; }
    }

    public class DecisionsNativeType
    {
        public DecisionsNativeType(Type type) { }
    }

    public class DataDescription
    {
        public DataDescription(Type type, string name, bool isList = false) { }

        public DataDescription(DecisionsNativeType type, string name, bool isList, bool allowNull) { }
    }

    public interface IInputMapping
    {
    }
}

namespace DecisionsFramework.ServiceLayer.Services.ContextData
{
    public class DataPair
    {
        public DataPair(string name, object outputValue)
        {
            Name = name;
            OutputValue = outputValue;
        }

        public string Name { get; private set; }

        public object OutputValue { get; private set; }
    }
}
