using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using System;
using System.Diagnostics;
namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    /// <summary>
    /// Interface to access node service status information from outside.
    /// </summary>
    public interface IKeepAliveService
    {
        /// <summary>
        /// Provides access to the node registration information.
        /// </summary>
        RegistrationInfo RegistrationInfo { get; }

        /// <summary>
        /// Provides access to the node communication state.
        /// </summary>
        CommunicationState CommState { get; }

        int RegisterSubService(ISubService service);

        void UnregisterSubService(int serviceId);
    }

    /// <summary>
    /// Interface to access node service status information from outside.
    /// </summary>
    public interface ISubService
    {
        /// <summary>
        /// Starts the sub-service.
        /// </summary>
        void Start();

        /// <summary>
        /// Stopps the sub-service.
        /// </summary>
        void Stop();

        /// <summary>
        /// Checks if the node ise requred to be started.
        /// </summary>
        /// <returns></returns>
        bool StartRequired { get; }

        ISubServiceStatus UpdateStatus();

        void HandleNodeUpdateResult(Core.Nodes.Communication.IProxyNodeSvcManagerResult result, bool updateBasedOnKeepAliveInterval);

        event Action<ISubService> StateChanged;
    }

    public interface ISubServiceStatus
    {
        bool IsHealthy { get; set; }

        NodeInfo NodeInfo { get; }

        string SubServiceName { get; }
    }

    public interface ITraceLevelManager
    {
        void SetTraceLevel(TraceLevel traceLevel);
        TraceLevel GetTraceLevel();
    }

    internal interface IWorkerSubService : ISubService
    {
        bool IsSubscribed { get; set; }
        bool IsWorking { get; }
        int MaxNumberOfCpuProcessSlots { get; set; }
        int MaxNumberOfGpuProcessSlots { get; set; }
    }
}
