/*
 * Holds the per-task state a worker thread carries: the task parameters, process descriptor, log
 * context and an accumulating execution result. Step results are appended through
 * ApplyExecutionStepResult, which also folds each step's exit code into the overall result.
 * Separate flags record whether the task state still needs updating, whether the task timed out
 * and whether its ownership was lost.
 */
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
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    internal class WorkerThreadParameters
    {
        // Task params
        private TaskParams m_TaskParams;
        /// <summary>
        /// Starts true in the constructor; callers can clear it through UpdateTaskStateRequired.
        /// </summary>
        private bool m_UpdateTaskStateRequired;

        // Timeout flag
        private bool m_TaskTimedOut;
        private bool m_TaskOwnerShipLost;

        internal WorkerThreadParameters(ProcessDescriptor processIdentifier, TaskParams task, MessageContext context)
        {
            Context = context;
            m_TaskParams = task;
            ProcessIdentifier = processIdentifier;

            // create a blank execution result instance
            ProcessTaskResult = new ExecutionResult();

            // Set critical states
            m_UpdateTaskStateRequired = true;
            m_TaskTimedOut = false;
            m_TaskOwnerShipLost = false;
            // Starts as a default pair; callers replace it through the DataCopied setter.
            DataCopied = new ValuePair<long, long>();
        }

        internal MessageContext Context
        {
            get; private set;
        }

        internal void ApplyExecutionStepResult(ExecutionStep stepResult)
        {
            ProcessTaskResult.AddExecutionStep(stepResult);
            // Bitwise OR keeps the overall exit code nonzero once any step returns a nonzero code;
            // for example, step codes 0, 2 and 4 give 6, so distinct bits from different steps are
            // all kept.
            ProcessTaskResult.ExitCode |= stepResult.ExitCode;
        }

        /// <summary>
        /// Unlike ApplyExecutionStepResult, this method itself does not change ExitCode; it only
        /// has the result create the named step and returns it.
        /// </summary>
        internal ExecutionStep AddExecutionStep(string name)
        {
            // Create an new step of the provided name
            return ProcessTaskResult.AddExecutionStep(name);
        }

        internal TaskParams TaskParams
        {
            get { return m_TaskParams; }
        }

        internal bool UpdateTaskStateRequired
        {
            get { return m_UpdateTaskStateRequired; }
            set { m_UpdateTaskStateRequired = value; }
        }

        internal bool TaskTimedOut
        {
            get { return m_TaskTimedOut; }
            set { m_TaskTimedOut = value; }
        }

        internal bool TaskOwnerShipLost
        {
            get { return m_TaskOwnerShipLost; }
            set { m_TaskOwnerShipLost = value; }
        }
        internal ValuePair<long, long> DataCopied { get; set; }
        public ProcessDescriptor ProcessIdentifier { get; set; }

        public ExecutionStepHelper ExecutionStepHandle { get; set; }

        public ExecutionResult ProcessTaskResult { get; set; }
    }
}
