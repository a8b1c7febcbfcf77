/*
 * Holds a node sub-service's status report. The constructor marks it healthy and fills a NodeInfo
 * with CPU and GPU slot limits and the process features the node supports. Health and NodeInfo can
 * still be replaced later.
 */
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    internal class NodeStatus : ISubServiceStatus
    {
        #region Constructors
        public NodeStatus(string subServiceName, bool gpuTasksSupported, int maxCpuProcessSlots, int maxGpuProcessSlots)
        {
            IsHealthy = true;

            SubServiceName = subServiceName;
            NodeInfo = new NodeInfo(string.Empty);
            NodeInfo.WorkerConfig.ProcessConfig.MaxCpuProcessSlots = maxCpuProcessSlots;
            NodeInfo.WorkerConfig.ProcessConfig.MaxGpuProcessSlots = maxGpuProcessSlots;
            // Every node offers PreferNewProcess and LowPriority. SupportsGpuTasks is added only
            // when gpuTasksSupported is true, so true yields all three flags.
            NodeInfo.SupportedProcessFeatures = ProcessFeature.PreferNewProcess | ProcessFeature.LowPriority;
            if (gpuTasksSupported)
            {
                NodeInfo.SupportedProcessFeatures |= ProcessFeature.SupportsGpuTasks;
            }
        }
        #endregion Constructors

        #region Property Implementation: ISubServiceStatus
        public bool IsHealthy { get; set; }

        public NodeInfo NodeInfo { get; set; }

        public string SubServiceName { get; private set; }
        #endregion Property Implementation: ISubServiceStatus
    }
}
