using System.Threading;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing;
using Microsoft.UltraCam.UltraMap.Framework.Core.Report;
using Microsoft.UltraCam.UltraMap.Framework.Node.NodeReport;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    /// <summary>
    /// An item for a future task update with the info and necessary stuff for retries.
    /// </summary>
    public class WorkerTaskUpdateItem
    {
        public WorkerTaskUpdateItem(MessageContext logMsgContext, ProcessDescriptor processIdentifier, ExecutionResult taskResult)
        {
            Context = logMsgContext;
            ProcessIdentifier = processIdentifier;
            TaskProcessResult = taskResult;
            UpdateTries = 0;
            UpdateRetryTimer = null;
        }

        /// <summary>
        /// Number of update tries
        /// </summary>
        public int UpdateTries { get; set; }

        /// <summary>
        /// Serialized content of the result.
        /// </summary>
        public ExecutionResult TaskProcessResult { get; set; }

        /// <summary>
        /// Main identifier for a process task.
        /// </summary>
        public ProcessDescriptor ProcessIdentifier { get; set; }

        /// <summary>
        /// Context of log messages.
        /// </summary>
        public MessageContext Context { get; set; }

        /// <summary>
        /// Retry timer
        /// </summary>
        public Timer UpdateRetryTimer { get; set; }
    }
}
