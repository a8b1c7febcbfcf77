// Stand-in for the UltraMap framework: the node's state as the coordinator sees it, and the node-manager contract (Core.Nodes).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.Core.Managed.SystemInformation;
using Microsoft.UltraCam.UltraMap.Framework.Core.Assemblies;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Nodes
{
    /// <summary>The node's own assemblies: the running program and this framework.</summary>
    public class NodeAssemblyLoaderArgs : IAssemblyLoaderArgs
    {
        public string Context { get { return "Node Service"; } }

        public IEnumerable<string> AssemblyFiles
        {
            get
            {
                var files = new List<string> { typeof(NodeAssemblyLoaderArgs).Assembly.Location };
                var entry = System.Reflection.Assembly.GetEntryAssembly();
                if (entry != null)
                    files.Add(entry.Location);
                return files;
            }
        }

        public static IAssemblyLoaderArgs GetLoaderArgs() { return new NodeAssemblyLoaderArgs(); }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data
{
    public enum CommunicationState { Closed, Opened }

    public enum SubscriptionMode { Always, Never }

    public enum OperationMode { Online, Offline }

    [Flags]
    public enum ProcessFeature
    {
        None = 0,
        CpuProcessing = 1,
        GpuProcessing = 2,
        RiTaskProcessing = 4,
        PreferNewProcess = 8,
        LowPriority = 16,
        SupportsGpuTasks = 32,
    }

    /// <summary>Names the sub-service that owns a NodeInfo property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ControlledByAttribute : Attribute
    {
        public ControlledByAttribute(string subServiceName) { SubServiceName = subServiceName; }

        public string SubServiceName { get; private set; }
    }

    [DataContract]
    public class RegistrationInfo
    {
        [DataMember] public TraceLevel TraceLevel { get; set; }
        [DataMember] public int NodeState { get; set; }

        public bool IsBitSet(NodeInfo.BitsNodeState bit) { return (NodeState & (int)bit) != 0; }
    }

    [DataContract]
    public class SystemInfo
    {
        public SystemInfo(SystemInformationData info) { Information = info; }

        [DataMember] public SystemInformationData Information { get; private set; }
    }

    [DataContract]
    public class DirectoryInformation
    {
        [DataMember] public string DirectoryPath { get; set; }
        [DataMember] public SpaceInformation SpaceInfo { get; set; }
    }

    [DataContract]
    public class ProcessConfig
    {
        [DataMember] public int MaxCpuProcessSlots { get; set; }
        [DataMember] public int MaxGpuProcessSlots { get; set; }
        [DataMember] public ProcessFeature ProcessFeature { get; set; }
    }

    /// <summary>
    /// The worker's configuration. It compares by its process configuration, which the worker owns;
    /// the directory information is the node's own and is filled in after each copy.
    /// </summary>
    [DataContract]
    public class WorkerConfig : IComparable
    {
        [DataMember] public ProcessConfig ProcessConfig { get; private set; } = new ProcessConfig();
        [DataMember] public DirectoryInformation WorkingDirectory { get; set; }
        [DataMember] public DirectoryInformation ResourceCacheDirectory { get; set; }

        public int CompareTo(object obj)
        {
            var other = obj as WorkerConfig;
            if (other == null)
                return 1;
            int result = ProcessConfig.MaxCpuProcessSlots.CompareTo(other.ProcessConfig.MaxCpuProcessSlots);
            if (result == 0) result = ProcessConfig.MaxGpuProcessSlots.CompareTo(other.ProcessConfig.MaxGpuProcessSlots);
            if (result == 0) result = ProcessConfig.ProcessFeature.CompareTo(other.ProcessConfig.ProcessFeature);
            return result;
        }
    }

    [DataContract]
    public class NodeConfig
    {
        [DataMember] public int NodeSvcPortNumber { get; set; }
    }

    public static class ProcessInfo
    {
        public enum ProcessUtilization { Cpu, Gpu }
    }

    /// <summary>The task processes of the worker: their state and the slots each may use.</summary>
    [DataContract]
    public class ProcessUtilizationInfo : IComparable
    {
        public enum WorkerThreadState { Unknown, Initializing, Starting, Ended }

        [DataContract]
        public class ProcessEntry
        {
            [DataMember] public WorkerThreadState State { get; set; }
            [DataMember] public ProcessInfo.ProcessUtilization Utilization { get; set; }
        }

        [DataMember] private Dictionary<string, ProcessEntry> m_Processes = new Dictionary<string, ProcessEntry>();

        public bool GetState(ref WorkerThreadState state, string globalTaskId)
        {
            ProcessEntry entry;
            if (!m_Processes.TryGetValue(globalTaskId, out entry))
                return false;
            state = entry.State;
            return true;
        }

        public void SetState(string globalTaskId, WorkerThreadState state)
        {
            ProcessEntry entry;
            if (m_Processes.TryGetValue(globalTaskId, out entry))
                entry.State = state;
        }

        public bool Register(string globalTaskId, int maxNumberOfSlots, ProcessInfo.ProcessUtilization utilization)
        {
            if (m_Processes.ContainsKey(globalTaskId))
                return false;
            m_Processes[globalTaskId] = new ProcessEntry { State = WorkerThreadState.Unknown, Utilization = utilization };
            return true;
        }

        public void Unregister(string globalTaskId) { m_Processes.Remove(globalTaskId); }

        public void Reset() { m_Processes.Clear(); }

        /// <summary>Each registered process that has not ended takes one slot.</summary>
        public int GetUsedSlots(ProcessInfo.ProcessUtilization utilization)
        {
            return m_Processes.Values.Count(p => p.Utilization == utilization && p.State != WorkerThreadState.Ended);
        }

        public int CompareTo(object obj)
        {
            var other = obj as ProcessUtilizationInfo;
            if (other == null)
                return 1;
            int result = m_Processes.Count.CompareTo(other.m_Processes.Count);
            foreach (var entry in m_Processes)
            {
                if (result != 0)
                    break;
                ProcessEntry otherEntry;
                if (!other.m_Processes.TryGetValue(entry.Key, out otherEntry))
                    result = 1;
                else
                    result = entry.Value.State.CompareTo(otherEntry.State);
            }
            return result;
        }

        public override string ToString()
        {
            return string.Join(", ", m_Processes.Select(p => p.Key + "=" + p.Value.State + "(" + p.Value.Utilization + ")"));
        }
    }

    /// <summary>
    /// The node's state as reported to the coordinator. The properties owned by the worker carry [ControlledBy("WorkerSubService")].
    /// </summary>
    [DataContract]
    public class NodeInfo
    {
        [Flags]
        public enum BitsNodeState { CommunicationConflict = 1, LicenseConflict = 2, Utilizable = 4 }

        private const string WORKER = "WorkerSubService";

        public NodeInfo(string name)
        {
            Name = name;
            WorkerConfig = new WorkerConfig();
            NodeConfig = new NodeConfig();
            ProcessInfo = new ProcessUtilizationInfo();
        }

        /// <summary>Deep copy.</summary>
        public NodeInfo(NodeInfo other)
        {
            var serializer = new DataContractSerializer(typeof(NodeInfo));
            NodeInfo copy;
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, other);
                stream.Position = 0;
                copy = (NodeInfo)serializer.ReadObject(stream);
            }
            foreach (var property in typeof(NodeInfo).GetProperties().Where(p => p.CanWrite))
                property.SetValue(this, property.GetValue(copy, null), null);
        }

        [DataMember] public string Name { get; private set; }
        [DataMember] [ControlledBy(WORKER)] public WorkerConfig WorkerConfig { get; private set; }
        [DataMember] public NodeConfig NodeConfig { get; private set; }
        [DataMember] [ControlledBy(WORKER)] public ProcessFeature SupportedProcessFeatures { get; set; }
        [DataMember] public Credentials HostedBy { get; set; }
        [DataMember] [ControlledBy(WORKER)] public bool WorkerStopped { get; set; }
        [DataMember] public bool NodeRestarted { get; set; }
        [DataMember] public bool Registered { get; set; }
        [DataMember] public bool CommunicationConflict { get; set; }
        [DataMember] public bool LicenseConflict { get; set; }
        [DataMember] public bool Utilizable { get; set; }
        [DataMember] [ControlledBy(WORKER)] public bool Subscribed { get; set; }
        [DataMember] public SystemInfo SystemInfo { get; set; }
        [DataMember] public List<AssemblyVersionInfo> InstalledAssemblies { get; set; }
        [DataMember] [ControlledBy(WORKER)] public ProcessUtilizationInfo ProcessInfo { get; private set; }

        public int FreeCpuProcessSlots
        {
            get { return Math.Max(0, WorkerConfig.ProcessConfig.MaxCpuProcessSlots - ProcessInfo.GetUsedSlots(Data.ProcessInfo.ProcessUtilization.Cpu)); }
        }

        public int FreeGpuProcessSlots
        {
            get { return Math.Max(0, WorkerConfig.ProcessConfig.MaxGpuProcessSlots - ProcessInfo.GetUsedSlots(Data.ProcessInfo.ProcessUtilization.Gpu)); }
        }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Communication
{
    public enum NodeSvcManagerResult { OK, NOT_REGISTERED, REJECTED, COMMUNICATION_ERROR }

    [DataContract]
    public class NodeSvcManagerResultData
    {
        [DataMember] public NodeSvcManagerResult ResultValue { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
    }

    public interface IProxyNodeSvcManagerResult
    {
        bool HasError { get; }
        NodeSvcManagerResultData Result { get; }
    }

    /// <summary>The coordinator's node-manager service, seen from the node.</summary>
    public interface IProxyNodeSvcManager : IDisposable
    {
        IProxyNodeSvcManagerResult Register(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request);
        IProxyNodeSvcManagerResult UpdateNodeState(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request);
        IProxyNodeSvcManagerResult Unregister(OrderRequest<string> request);
    }

    /// <summary>The node-manager service that the coordinator hosts.</summary>
    [ServiceContract]
    public interface IWcfNodeSvcManager
    {
        [OperationContract] NodeSvcManagerResultData Register(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request);
        [OperationContract] NodeSvcManagerResultData UpdateNodeState(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request);
        [OperationContract] NodeSvcManagerResultData Unregister(OrderRequest<string> request);
    }

    /// <summary>The coordinator's node-manager and task-update services share one address (one TCP listener in Mono).</summary>
    public static class ConfigNodeSvcManager<TBinding> where TBinding : Binding, new()
    {
        public static Binding GetBinding() { return ServiceConfig.GetBinding<TBinding>(); }
        public static EndpointAddress GetEndpointAddress(HostInfo host) { return ServiceConfig.GetAddress<TBinding>(host, 0, "Coordinator"); }
    }

    internal class ProxyNodeSvcManagerResult : IProxyNodeSvcManagerResult
    {
        public bool HasError { get { return HasCommError || Result.ResultValue != NodeSvcManagerResult.OK; } }
        public bool HasCommError { get; set; }
        public NodeSvcManagerResultData Result { get; set; }

        public override string ToString()
        {
            return Result.ResultValue + (string.IsNullOrEmpty(Result.ErrorMessage) ? string.Empty : ": " + Result.ErrorMessage);
        }
    }

    internal class ProxyNodeSvcManager : WcfProxy<IWcfNodeSvcManager>, IProxyNodeSvcManager
    {
        public ProxyNodeSvcManager(Binding binding, EndpointAddress address) : base(binding, address) { }

        public IProxyNodeSvcManagerResult Register(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request)
        {
            RegistrationInfo info = registrationInfo;
            var result = Call(channel => channel.Register(ref info, request));
            Tracer.Info(LogHelper.CreateInMessageInfo(request.Context, "Node registration answered (result=<" + result + ">)."));
            registrationInfo = info;
            return result;
        }

        public IProxyNodeSvcManagerResult UpdateNodeState(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request)
        {
            RegistrationInfo info = registrationInfo;
            var result = Call(channel => channel.UpdateNodeState(ref info, request));
            Tracer.Verbose(LogHelper.CreateInMessageInfo(request.Context, "Node update answered (result=<" + result + ">)."));
            registrationInfo = info;
            return result;
        }

        public IProxyNodeSvcManagerResult Unregister(OrderRequest<string> request)
        {
            var result = Call(channel => channel.Unregister(request));
            Tracer.Info(LogHelper.CreateInMessageInfo(request.Context, "Node unregistration answered (result=<" + result + ">)."));
            return result;
        }

        private IProxyNodeSvcManagerResult Call(Func<IWcfNodeSvcManager, NodeSvcManagerResultData> operation)
        {
            string error;
            NodeSvcManagerResultData data = Invoke(operation, out error);
            if (error == null)
                return new ProxyNodeSvcManagerResult { Result = data };
            return new ProxyNodeSvcManagerResult
            {
                HasCommError = true,
                Result = new NodeSvcManagerResultData { ResultValue = NodeSvcManagerResult.COMMUNICATION_ERROR, ErrorMessage = error }
            };
        }
    }
}
