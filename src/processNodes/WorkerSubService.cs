/*
 * Runs the worker side of a processing node. It takes task orders from a coordinator over WCF and
 * runs each accepted task on its own worker thread. Each task goes through Initialize,
 * Pre-Execute, Execute (a separate executor process), Move Result and Post-Execute steps; then the
 * working directory is deleted and the result is sent back to the coordinator. Start opens two
 * service hosts and registers with the keep-alive service, and Stop aborts running workers,
 * cancels pending result retries and unregisters. The worker table is guarded by m_SyncRoot, and
 * the slot and state bookkeeping in m_SubServiceStatus is locked on that object itself; both are
 * shared by WCF calls, worker threads, timer callbacks and asynchronous delegates. Initialize has
 * to run before tasks arrive, because it creates the coordinator proxy and the plugin table that
 * every task order needs.
 */
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.Core.Managed.Units;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Helper;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using Microsoft.UltraCam.UltraMap.Framework.Environment;
using Microsoft.UltraCam.UltraMap.Framework.Processing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using System.Threading;
using LogHelper = Microsoft.UltraCam.UltraMap.Framework.Core.Logging.LogHelper;
using LogHelperJob = Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Logging.LogHelper;
using WorkerThreadState = Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data.ProcessUtilizationInfo.WorkerThreadState;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    /// <summary>
    /// Single instance mode lets both service hosts be built around this one object through
    /// ServiceHost(this), so every endpoint works on the same worker table and status. Worker
    /// threads, timers and asynchronous delegates still reach the same fields outside WCF dispatch,
    /// which is why the explicit locks below are needed. IncludeExceptionDetailInFaults returns
    /// exception details to callers inside the fault messages.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Single,
        IncludeExceptionDetailInFaults = true)]
    internal class WorkerSubService :
        IWorkerSubService,
        ISubService,
        IWcfTaskProcessing,
        IWcfBase,
        IWcfTaskExecutionFeedback,
        IWcfTaskExecutionRequest
    {
        #region Private Members
        // Communication
        private IKeepAliveService m_KeepAliveService;
        /// <summary>
        /// Hosts the IWcfTaskProcessing contract on a TCP endpoint and a named pipe endpoint. It is
        /// opened in Start and aborted in Stop.
        /// </summary>
        private ServiceHost m_TaskProcessingServiceHost;
        /// <summary>
        /// Hosts the task execution feedback and request contracts. Its Faulted, Closing and Closed
        /// events are logged while it runs and are detached in Stop before it is aborted.
        /// </summary>
        private ServiceHost m_TaskExecutionServiceHost;
        /// <summary>
        /// DeleteWorkingDirectory loops while the attempt index is at most this value, so up to 31
        /// attempts run. It sleeps after each failed attempt except the last, which gives 30 sleeps
        /// of 10 s, at most 300 s of waiting before cleanup gives up.
        /// </summary>
        private readonly int MAX_TRIES_DELETE_WORKING_DIR = 30;
        /// <summary>
        /// HandleTaskStateUpdated uses this value twice. When the try counter equals it and the
        /// last send had a communication error, the process logs are stripped. Once the counter
        /// exceeds it, the next reply ends the retries whatever its result. Traced, that is the
        /// first send, five retries that raise the counter to 6, and a sixth retry whose reply is
        /// accepted: seven sends in all.
        /// </summary>
        private readonly int MAX_TRIES_UPDATETASKRESULT = 5;
        /// <summary>
        /// Sleep in milliseconds between working directory deletion attempts.
        /// </summary>
        private readonly int RETRY_INTERVAL_DELETE_WORKING_DIRECTORY = 10000;
        private int m_NodeSvcPortNumber;
        private int m_CoordinatorSvcPortNumber;
        private string m_CoordinatorHostName;
        /// <summary>
        /// Counts consecutive failed node updates in HandleNodeUpdateResult. A successful update
        /// resets it, and the third failure in a row aborts every running task and resets it too.
        /// </summary>
        private int m_FailedNodeUpdateTries;
        /// <summary>
        /// Holds task results whose transfer to the coordinator failed, keyed by task global id. It
        /// is read and written only under m_SyncRoot, and each entry carries its own one-shot retry
        /// timer.
        /// </summary>
        private Dictionary<string, WorkerTaskUpdateItem> m_TasksToUpdate;
        /// <summary>
        /// Increments under m_SyncRoot on every StartTask and AbortTask call and becomes the id in
        /// that call's MessageContext, so all log lines of one request can be matched.
        /// </summary>
        private static uint m_TaskRequestId = 0;

        // Multi-Treading
        private static readonly int RETRY_TMR_INTERVAL_MAX = 90000;
        /// <summary>
        /// The retry delay for a failed result transfer is drawn from Random.Next with these
        /// bounds. The upper bound is exclusive, so each retry waits at least 30 s and less than 90
        /// s.
        /// </summary>
        private static readonly int RETRY_TMR_INTERVAL_MIN = 30000;
        
        // Basics
        private object m_SyncRoot;
        /// <summary>
        /// Serializes all copying into task target directories, both by the Move Result step of
        /// every worker thread and by ProcessFileAction. The ownership and cancellation checks are
        /// done inside this lock, so a copy never starts between such a check and its own copy.
        /// </summary>
        private object m_MoveResultToTargetSyncRoot;
        /// <summary>
        /// Serializes the calls that forward file sets and batches to the coordinator and that read
        /// them back from JobDataSetFileControl, since several worker processes can call in at
        /// once.
        /// </summary>
        private object m_CommitFileSetsSyncRoot;
        /// <summary>
        /// Maps task global id to its running worker container. Its count is what StartTask
        /// compares with the slot limit, and an entry is removed only in AfterWorkerThreadFinished,
        /// so it also answers ownership checks.
        /// </summary>
        private Dictionary<string, WorkerThreadContainer> m_WorkerThreads;
        /// <summary>
        /// Starts as true. StartTask accepts no task while this is false.
        /// </summary>
        private bool m_Subscribed;
        /// <summary>
        /// Id returned by RegisterSubService in Start; Stop passes it back to UnregisterSubService.
        /// </summary>
        private int m_ServiceId;
        /// <summary>
        /// Copied into the CPU slot limit of the status in Start. StartTask reads the limit from
        /// the status, not from this field.
        /// </summary>
        private int m_MaxNumberOfCpuProcessSlots;
        private int m_MaxNumberOfGpuProcessSlots;
        /// <summary>
        /// Mirrored into the ProcessFeature flags of the status, both in Start and by the property
        /// setter.
        /// </summary>
        private bool m_RiTaskProcessingEnabled;
        private bool m_GpuProcessingEnabled;
        /// <summary>
        /// Guards against double Start and double Stop. StartTask refuses new tasks while it is
        /// false.
        /// </summary>
        private bool m_IsRunning;
        /// <summary>
        /// Created in Start and null before it. The object also serves as the lock for its own
        /// NodeInfo, which holds slot configuration, feature flags and per-task states.
        /// </summary>
        private ISubServiceStatus m_SubServiceStatus;
        /// <summary>
        /// Coordinator proxy created in Initialize. It is used for progress, file set commits,
        /// ownership checks and final results.
        /// </summary>
        private IProxyTaskProcess m_TaskUpdate;
        /// <summary>
        /// Resource cache handed to each task definition's PreExecute and PostExecute.
        /// </summary>
        private ICache m_CacheController;
        /// <summary>
        /// Root directory under which StartTask names a per-task working directory as JobId_TaskId.
        /// </summary>
        private string m_WorkingDirectory;
        /// <summary>
        /// Maps plugin id to the plugin info and its support flag from the GPU check in Initialize.
        /// StartTask checks only that a task's type id is a key, and Initialize (the private one)
        /// uses the stored type to deserialize the task.
        /// </summary>
        private Dictionary<Guid, ValuePair<TaskPlugInInfo, bool>> m_KnownPlugins;

        /// <summary>
        /// Number of failed attempts CopyFileToDestination allows per file before it gives up. A
        /// thread abort inside the loop does not count as a failure.
        /// </summary>
        private static readonly int MaxRetryCopyFile = 3;

        #endregion  / Private Members

        #region Construction
        /// <summary>
        /// Only stores configuration and creates the locks, the cache controller and the empty
        /// worker and retry tables. No network contact happens here: the coordinator proxy and
        /// plugin table come from Initialize, and the status object from Start.
        /// </summary>
        public WorkerSubService(
                string coordinatorHostname,
                int coordinatorSvcPortNumber,
                int nodeSvcPortNumber,
                bool riTaskProcessingEnabled,
                bool gpuProcessingEnabled,
                int maxNumberOfCpuProcessSlots,
                int maxNumberOfGpuProcessSlots,
                string resourceCacheDirectory,
                string workingDirectory,
                int maxCacheSizeinGB,
                IKeepAliveService keepAliveService)
        {
            m_SyncRoot = new object();
            m_MoveResultToTargetSyncRoot = new object();
            m_CommitFileSetsSyncRoot = new object();
            m_CoordinatorHostName = coordinatorHostname;
            m_CoordinatorSvcPortNumber = coordinatorSvcPortNumber;
            m_NodeSvcPortNumber = nodeSvcPortNumber;
            m_MaxNumberOfCpuProcessSlots = maxNumberOfCpuProcessSlots;
            m_MaxNumberOfGpuProcessSlots = maxNumberOfGpuProcessSlots;
            m_RiTaskProcessingEnabled = riTaskProcessingEnabled;
            m_GpuProcessingEnabled = gpuProcessingEnabled;
            m_KeepAliveService = keepAliveService;
            m_Subscribed = true;
            m_WorkingDirectory = workingDirectory;
            // The resource cache lives in its own directory with a size limit given in gigabytes,
            // separate from the working directory.
            m_CacheController = new CacheController(resourceCacheDirectory, maxCacheSizeinGB);
            m_WorkerThreads = new Dictionary<string, WorkerThreadContainer>();

            m_TasksToUpdate = new Dictionary<string, WorkerTaskUpdateItem>();
        }
        #endregion  / Construction

        #region IWorkerSubService
        /// <inheritdoc/>
        public bool Initialize()
        {
            // Any exception in this block is logged and turned into a false return, so callers get
            // a result instead of an exception.
            try
            {
                // The proxy targets the coordinator host and port given to the constructor. Every
                // later call back to the coordinator goes through it.
                m_TaskUpdate = ProxyFactory<IProxyTaskProcess>.CreateProxy(new HostInfo(m_CoordinatorHostName, m_CoordinatorSvcPortNumber));

                // verify GPU device availability
                IEnumerable<ValuePair<TaskPlugInInfo, bool>> isTaskSupported = null;
                GpuEnvironment gpuEnvironment;

                Tracer.Info("Checking process environment for GPU support.");
                // Returns the overall GPU flag and, through the out parameters, the per-plugin
                // support list and the GPU environment. The flag is later passed into every
                // NodeStatus built by Start and UpdateStatus.
                GpuTasksSupported = TaskCheckHelper.IsGpuProcessingSupported(out isTaskSupported, out gpuEnvironment);
                
                // Builds one trace message for the whole GPU check, with one detail line per
                // GPU-capable plugin. Plugins whose support flag is false are logged at Warning
                // level, the others at Info.
                TraceMessage tm = TraceMessageCreator.CreateTraceMessage();
                tm.Message = new TraceMessageItem()
                {
                    Level = System.Diagnostics.TraceLevel.Info,
                    Message = "Finished GPU support evaluation. (GPU_supported=<" + GpuTasksSupported + "> device_count=<" + (gpuEnvironment == null ? "n.a." : gpuEnvironment.DeviceCount.ToString()) + ">)"
                };
                if (isTaskSupported != null)
                {
                    foreach (ValuePair<TaskPlugInInfo, bool> pluginInfo in isTaskSupported)
                    {
                        if (pluginInfo.Value1.GpuSupport)
                            tm.AddDetailMessage(TraceMessageCreator.CreateTraceMessageItem(pluginInfo.Value2 == true ? System.Diagnostics.TraceLevel.Info : System.Diagnostics.TraceLevel.Warning, null, "supported=<" + pluginInfo.Value2 + "> task=<" + pluginInfo.Value1.Type.ToString() + ">"));
                    }
                }
                Tracer.Message(tm);
                
                // The plugin table is rebuilt from the support list. The indexer overwrites, so a
                // duplicate plugin id keeps the last entry. A null list leaves the table empty,
                // and then StartTask rejects every task.
                if (isTaskSupported != null)
                {
                    m_KnownPlugins = new Dictionary<Guid, ValuePair<TaskPlugInInfo, bool>>();
                    foreach (var plugin in isTaskSupported)
                    {
                        m_KnownPlugins[plugin.Value1.Id] = plugin;
                    }
                    
                }
                else
                {
                    m_KnownPlugins = new Dictionary<Guid, ValuePair<TaskPlugInInfo, bool>>();
                }
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected exception while initializing worker");
                return false;
            }
        }

        /// <inheritdoc/>
        public bool IsSubscribed
        {
            get
            {
                return m_Subscribed;
            }
            // Acts only when the value really changes. Before Start there is no status object, so
            // the value is only stored and Start copies it into NodeInfo. Afterwards the change is
            // mirrored under the status lock and StateChanged fires.
            set
            {
                // Check, if new value was set explicitly
                if (m_Subscribed != value)
                {
                    m_Subscribed = value;
                    if (m_SubServiceStatus != null)
                    {
                        lock (m_SubServiceStatus)
                        {
                            m_SubServiceStatus.NodeInfo.Subscribed = m_Subscribed;
                        }
                        StateChanged?.Invoke(this);
                    }
                }
            }
        }

        /// <inheritdoc/>
        public bool IsWorking
        {
            // True while at least one worker container is registered. Containers stay in the table
            // until AfterWorkerThreadFinished removes them, so a task that is still copying
            // results or deleting its working directory counts as working.
            get
            {
                lock (m_SyncRoot)
                {
                    if (m_WorkerThreads.Count > 0)
                        return true;

                    return false;
                }
            }
        }

        /// <inheritdoc/>
        public int MaxNumberOfCpuProcessSlots
        {
            get
            {
                return m_MaxNumberOfCpuProcessSlots;
            }
            // The new limit is written into the ProcessConfig of the status, which is the value
            // StartTask checks, so it applies to the next task order. StateChanged fires even when
            // Start has not run yet.
            set
            {
                m_MaxNumberOfCpuProcessSlots = value;
                if (m_SubServiceStatus != null)
                {
                    lock (m_SubServiceStatus)
                    {
                        m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.MaxCpuProcessSlots = m_MaxNumberOfCpuProcessSlots;
                    }
                }
                StateChanged?.Invoke(this);
            }
        }

        /// <inheritdoc/>
        public int MaxNumberOfGpuProcessSlots
        {
            get
            {
                return m_MaxNumberOfGpuProcessSlots;
            }
            set
            {
                // Same pattern as the CPU limit: StartTask reads the GPU limit for GPU tasks from
                // the status copy written here.
                m_MaxNumberOfGpuProcessSlots = value;
                if (m_SubServiceStatus != null)
                {
                    lock (m_SubServiceStatus)
                    {
                        m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.MaxGpuProcessSlots = m_MaxNumberOfGpuProcessSlots;
                    }
                }
                StateChanged?.Invoke(this);
            }
        }

        public bool RiTaskProcessingEnabled
        {
            get
            {
                return m_RiTaskProcessingEnabled;
            }
            set
            {
                // Sets or clears only the RiTaskProcessing bit and keeps the other feature bits.
                // For example, CpuProcessing|GpuProcessing with value true becomes
                // CpuProcessing|GpuProcessing|RiTaskProcessing.
                m_RiTaskProcessingEnabled = value;
                if (m_SubServiceStatus != null)
                {
                    lock (m_SubServiceStatus)
                    {
                        if (value == true)
                            m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature = m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature | ProcessFeature.RiTaskProcessing;
                        else
                            m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature = m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature & ~ProcessFeature.RiTaskProcessing;
                    }
                }
                StateChanged?.Invoke(this);
            }
        }

        public bool GpuProcessingEnabled
        {
            get
            {
                return m_GpuProcessingEnabled;
            }
            set
            {
                // Works like RiTaskProcessingEnabled but for the GpuProcessing bit. Clearing it
                // with the mask leaves CpuProcessing and RiTaskProcessing as they were.
                m_GpuProcessingEnabled = value;
                if (m_SubServiceStatus != null)
                {
                    lock (m_SubServiceStatus)
                    {
                        if (value == true)
                            m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature = m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature | ProcessFeature.GpuProcessing;
                        else
                            m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature = m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature & ~ProcessFeature.GpuProcessing;
                    }
                }
                StateChanged?.Invoke(this);
            }
        }

        public void Start()
        {
            // A second Start while running only logs an error; it neither builds a new status nor
            // opens new hosts.
            if (!m_IsRunning)
            {
                StartRequired = true;
                m_IsRunning = true;

                // Each Start builds a fresh status from the current fields. CpuProcessing is
                // always set, and the RI and GPU bits follow the two enabled flags.
                m_SubServiceStatus = new NodeStatus("WorkerSubService", GpuTasksSupported, m_MaxNumberOfCpuProcessSlots, m_MaxNumberOfGpuProcessSlots);
                m_SubServiceStatus.NodeInfo.Subscribed = m_Subscribed;
                m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.ProcessFeature = ProcessFeature.CpuProcessing |
                                                                                                             (m_RiTaskProcessingEnabled ? ProcessFeature.RiTaskProcessing : ProcessFeature.None) |
                                                                                                             (m_GpuProcessingEnabled ? ProcessFeature.GpuProcessing : ProcessFeature.None);

                // Initialize WCF hosts
                m_SubServiceStatus.IsHealthy = InitializeTaskProcessingServiceHost();
                // The &= on bool does not short-circuit, so the execution host is opened even when
                // the processing host failed. Health is true only if both opened, and
                // WorkerStopped is then set to its inverse.
                m_SubServiceStatus.IsHealthy &= InitializeTaskExecutionServiceHost();

                m_SubServiceStatus.NodeInfo.WorkerStopped = !m_SubServiceStatus.IsHealthy;

                // Register this sub-service and keep the received service id
                // ... if this step fails due to lost communication, the node will 
                //     keep alive its server connection, but do not register this sub-service
                m_ServiceId = m_KeepAliveService.RegisterSubService(this);
            }
            else
            {
                Tracer.Error("Cannot start WorkerSubService. Details: Already started");
            }
        }

        public void Stop()
        {
            // Stop on a service that is not running does nothing. The worker table itself is not
            // cleared here; each worker removes itself in AfterWorkerThreadFinished once
            // StopProcessing ends it.
            if (m_IsRunning)
            {
                m_IsRunning = false;
                StartRequired = false;

                try
                {
                    IEnumerable<WorkerThreadContainer> currentlyActiveWorkerThreads = null;
                    List<WorkerTaskUpdateItem> allTasksWithRetry = null;

                    // Takes a snapshot of workers and pending retries under the lock and empties
                    // the retry table. Timer callbacks and finishing workers take m_SyncRoot, so
                    // the waits below must happen outside it.
                    lock (m_SyncRoot)
                    {
                        currentlyActiveWorkerThreads = m_WorkerThreads.Values.ToList();
                        allTasksWithRetry = m_TasksToUpdate.Values.ToList();
                        m_TasksToUpdate.Clear();
                    }

                    // canceling retry timer of tasks to update
                    foreach (var item in allTasksWithRetry)
                    {
                        // Change(Infinite) stops further firings. Dispose with a wait handle,
                        // followed by WaitOne, blocks until any callback already running has
                        // returned, so no retry can start after Stop continues.
                        if (item.UpdateRetryTimer != null)
                        {
                            item.UpdateRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            using (AutoResetEvent retryTimerWaitHandle = new AutoResetEvent(false))
                            {
                                item.UpdateRetryTimer.Dispose(retryTimerWaitHandle);
                                retryTimerWaitHandle.WaitOne();
                            }
                        }
                    }

                    // ... send abort requests to all worker threads
                    foreach (var workerThread in currentlyActiveWorkerThreads)
                    {
                        try
                        {
                            // Each worker is stopped in its own try, so one failing StopProcessing
                            // does not keep the others running.
                            workerThread.StopProcessing();
                        }
                        catch (Exception ex)
                        {
                            Tracer.Error(ex, "Unexpected exception while stopping processing.");
                        }
                    }

                    // ... close service hosts
                    try
                    {
                        // Abort tears the host down at once instead of waiting for open calls to
                        // finish as Close would.
                        m_TaskProcessingServiceHost.Abort();
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, "Unexpected exception while closing 'Task Processing' service host.");
                    }
                    
                    try
                    {
                        // The handlers are detached first, so this deliberate abort does not log
                        // the faulted, closing and closed warnings.
                        m_TaskExecutionServiceHost.Faulted -= HandleTaskExecutionServiceHostFaulted;
                        m_TaskExecutionServiceHost.Closing -= HandleTaskExecutionServiceHostClosing;
                        m_TaskExecutionServiceHost.Closed -= HandleTaskExecutionServiceHostClosed;
                        m_TaskExecutionServiceHost.Abort();
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, "Unexpected exception while closing 'Task Execution Feedback' service host.");
                    }
                }
                catch (Exception ex)
                {
                    // Only a failure outside the per-item try blocks marks the service unhealthy.
                    lock (m_SubServiceStatus)
                    {
                        m_SubServiceStatus.IsHealthy = false;
                    }
                    Tracer.Error(ex, "Unexpected exception while stopping the WorkerSubService.");
                }
                // Whatever happened above, the node is marked stopped and all per-task process
                // records are reset, then the sub-service is unregistered with the id from Start.
                lock (m_SubServiceStatus)
                {
                    m_SubServiceStatus.NodeInfo.WorkerStopped = true;
                    m_SubServiceStatus.NodeInfo.ProcessInfo.Reset();
                }

                // unregister WorkerSubService from node server
                m_KeepAliveService.UnregisterSubService(m_ServiceId);
            }
        }

        /// <inheritdoc/>
        public ISubServiceStatus UpdateStatus()
        {
            // Returns a new NodeStatus with a copied NodeInfo, so callers never hold the live
            // object that worker threads keep changing. In the copy, WorkerStopped follows
            // IsHealthy only.
            lock (m_SubServiceStatus)
            {
                if (m_SubServiceStatus == null)
                {
                    return null;
                }

                NodeStatus status = new NodeStatus(m_SubServiceStatus.SubServiceName, GpuTasksSupported, m_MaxNumberOfCpuProcessSlots, m_MaxNumberOfGpuProcessSlots);
                status.IsHealthy = m_SubServiceStatus.IsHealthy;
                status.NodeInfo = new NodeInfo(m_SubServiceStatus.NodeInfo);
                status.NodeInfo.WorkerStopped = !status.IsHealthy;
                return status;
            }
        }

        /// <summary>
        /// True from Start until Stop.
        /// </summary>
        public bool StartRequired { get; private set; }
        public void HandleNodeUpdateResult(IProxyNodeSvcManagerResult result, bool updateBasedOnKeepAliveInterval)
        {
            // the tasks are aborted outside the lock: a finishing worker thread takes m_SyncRoot
            List<WorkerThreadContainer> workerThreadsToAbort = new List<WorkerThreadContainer>();
            // Worked example: error, error, success leaves the counter at 0. Three errors in a row
            // snapshot every worker for abort and reset the counter, so a fourth error starts
            // counting again from 1.
            lock (m_SyncRoot)
            {
                if (result.HasError)
                {
                    m_FailedNodeUpdateTries++;

                    if (m_FailedNodeUpdateTries >= 3)
                    {
                        workerThreadsToAbort = m_WorkerThreads.Values.ToList();
                        m_FailedNodeUpdateTries = 0;
                    }
                }
                else
                {
                    m_FailedNodeUpdateTries = 0;
                }
            }

            foreach (WorkerThreadContainer worker in workerThreadsToAbort)
            {
                // A container without parameters is skipped. The success flag only decides whether
                // the extra warning below is written.
                WorkerThreadParameters parameters = worker?.Parameters;
                if (parameters != null)
                {
                    LogError(parameters.Context, "Aborting task executions due to several node update retries.");

                    bool success = false;
                    try
                    {
                        worker.StopProcessing();
                        success = true;
                        LogInfo(parameters.Context, LogHelperJob.CreateInfoLog("Task aborted successfully.", parameters.ProcessIdentifier.Task.JobId, parameters.ProcessIdentifier.Task.TaskId));
                    }
                    catch (Exception ex)
                    {
                        LogError(parameters.Context, ex, "Unexpected exception while aborting task execution.");
                    }

                    if (!success)
                    {
                        LogWarning(parameters.Context, "Failed to abort task execution.");
                    }
                }
            }
        }
        /// <summary>
        /// Set by Initialize from the GPU check and read whenever a NodeStatus is built.
        /// </summary>
        public bool GpuTasksSupported
        {
            get;
            set;
        }

        #endregion  / IWorkerSubService

        #region ISubService
        /// <inheritdoc/>
        public event Action<ISubService> StateChanged;
        #endregion  / ISubService

        #region IWcfTaskProcessing
        public void TestCommunication()
        {
            // Only writes a trace entry; callers use it to see that the channel works end to end.
            Tracer.Info(LogHelper.CreateInMessageInfo("TEST_COMMUNICATION", "Communication test"));
        }

        /// <summary>
        /// Accepts a task only if its plugin is known, it is not already registered in ProcessInfo,
        /// the total number of running workers is below the slot limit for its execution mode, and
        /// the service is subscribed and running. For example, with four CPU slots and three
        /// workers of any mode running, a CPU task is accepted; with four running it is refused and
        /// false is returned. On success the task is registered and its worker thread is started.
        /// </summary>
        public bool StartTask(ProcessDescriptor processIdentifier, TaskParams task)
        {
            MessageContext context = null;
            lock (m_SyncRoot)
            {
                // create a task context information for logging
                m_TaskRequestId++;
                context = new MessageContext("TASK_EXEC", m_TaskRequestId.ToString());
            }
            LogInfo(context, LogHelperJob.CreateInfoLog(processIdentifier.Task.JobId, processIdentifier.Task.TaskId, task));

            // A null task or an unknown plugin id is refused before any slot bookkeeping, so no
            // state is left behind.
            if (task == null || !m_KnownPlugins.ContainsKey(task.TypeGuid))
            {
                LogError(context, "Cannot find plugin for the given task <plugin_id=<{0}>".Format(task == null ? "n.a." : task.TypeGuid.ToString()));
                return false;
            }
            
            int countActiveWorkerThreads = 0;

            string globalTaskId = processIdentifier.Task.GlobalId;
            int numberOfSlots = -1;
            lock (m_SyncRoot)
            {
                // Number of concurrent threads
                countActiveWorkerThreads = m_WorkerThreads.Count;
                lock (m_SubServiceStatus)
                {
                    WorkerThreadState currentState = WorkerThreadState.Unknown;
                    // GetState returns true when the id is still registered, so a repeated order
                    // for a task that is running, or whose result is still being sent, is turned
                    // away.
                    if (m_SubServiceStatus.NodeInfo.ProcessInfo.GetState(ref currentState, globalTaskId))
                    {
                        LogWarning(context, "Task is locally already in process -> Skipped new processing order.");
                        return false;
                    }
                    else if (task.ExecutionMode == TaskExecutionMode.Gpu)
                    {
                        numberOfSlots = m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.MaxGpuProcessSlots;
                    }
                    else
                    {
                        numberOfSlots = m_SubServiceStatus.NodeInfo.WorkerConfig.ProcessConfig.MaxCpuProcessSlots;
                    }
                }
            }
            // proceed, if the number of running threads does not exceed the maximal number of supported threads
            // ... the maximal number is determined by the number of CPU included in the present Node system
            if (countActiveWorkerThreads < numberOfSlots && m_Subscribed && m_IsRunning)
            {
                // The per-task working directory sits under the configured root. For example, root
                // D:\work, job 12 and task 3 give D:\work\12_3. The cleanup step deletes this same
                // path.
                task.WorkingDir = Path.Combine(m_WorkingDirectory, processIdentifier.Task.JobId.ToString() + "_" + processIdentifier.Task.TaskId.ToString());
                // The current trace level is passed into the task, so the executor process logs at
                // the same level.
                task.TraceLevel = (int)Tracer.GetTraceLevel();
                LogInfo(context, "Set working directory to <" + task.WorkingDir + ">.");

                // The container gets WorkerThreadFunction as the thread body,
                // AfterWorkerThreadFinished as the completion callback and an ownership check,
                // plus the logging context of this request.
                WorkerThreadContainer container = new WorkerThreadContainer(
                    processIdentifier,
                    task,
                    WorkerThreadFunction,
                    AfterWorkerThreadFinished,
                    CheckTaskOwnerShip,
                    context);

                lock (m_SyncRoot)
                {
                    lock (m_SubServiceStatus)
                    {
                        // The free CPU or GPU slot count at registration time is passed to
                        // Register. Any other execution mode passes 1.
                        int maxNumberOfSlotsForProcess = 1;
                        if (task.ExecutionMode == TaskExecutionMode.Cpu)
                        {
                            maxNumberOfSlotsForProcess = m_SubServiceStatus.NodeInfo.FreeCpuProcessSlots;
                        }
                        else if (task.ExecutionMode == TaskExecutionMode.Gpu)
                        {
                            maxNumberOfSlotsForProcess = m_SubServiceStatus.NodeInfo.FreeGpuProcessSlots;
                        }

                        // Registration followed by the Initializing state is what the duplicate
                        // check above sees for the following orders.
                        m_SubServiceStatus.NodeInfo.ProcessInfo.Register(globalTaskId, maxNumberOfSlotsForProcess, (task.ExecutionMode == TaskExecutionMode.Gpu ? ProcessInfo.ProcessUtilization.Gpu : ProcessInfo.ProcessUtilization.Cpu));
                        m_SubServiceStatus.NodeInfo.ProcessInfo.SetState(globalTaskId, WorkerThreadState.Initializing);
                    }
                    // StateChanged is raised while m_SyncRoot is held, so a handler must not wait
                    // on anything that itself takes m_SyncRoot.
                    StateChanged?.Invoke(this);
                    // Dictionary.Add throws if the id is already present. The container is added
                    // before Start is called, so AfterWorkerThreadFinished always finds it.
                    m_WorkerThreads.Add(processIdentifier.Task.GlobalId, container);
                }
                LogInfo(context, "Start task execution.");
                container.Start();

                return true;
            }
            else
            {
                // Also reached when the service is unsubscribed or stopped; the count in the
                // message is the number of workers that were running.
                LogWarning(context, "Maximal number of concurrent process steps of <{0}> already reached -> task will not be processed.".Format(countActiveWorkerThreads));
            }

            return false;
        }

        public bool AbortTask(TaskDescriptor task)
        {
            MessageContext context = null;
            lock (m_SyncRoot)
            {
                // create a task context information for logging
                m_TaskRequestId++;
                context = new MessageContext("TASK_ABORT", m_TaskRequestId.ToString());
            }
            LogInfo(context, LogHelperJob.CreateInfoLog(task.JobId, task.TaskId));

            bool success = false;
            WorkerThreadContainer worker = null;
            lock (m_SyncRoot)
            {
                // FirstOrDefault on the key-value pairs yields a default pair when the id is
                // missing, and its Value is null. An unknown task therefore simply returns false.
                worker = (from entry in m_WorkerThreads
                          where entry.Key == task.GlobalId
                          select entry).FirstOrDefault().Value;
            }

            if (worker != null)
            {
                try
                {
                    // StopProcessing runs outside m_SyncRoot, because the finishing worker takes
                    // that lock in AfterWorkerThreadFinished.
                    worker.StopProcessing();
                    success = true;
                    LogInfo(context, LogHelperJob.CreateInfoLog("Task aborted successfully.", task.JobId, task.TaskId));
                }
                catch (Exception ex)
                {
                    LogError(context, ex, "Unexpected exception while aborting task execution.");
                }

                if (!success)
                {
                    LogWarning(context, "Failed to abort task execution.");
                }
            }

            return success;
        }

        /// <inheritdoc/>
        public TaskFeedbackFileActionResult ProcessFileAction(ProcessDescriptor processDescriptor, FileAction fileAction)
        {
            // Handles a copy or move requested by a running task. It first checks under m_SyncRoot
            // that the worker exists and is not cancelled, then repeats the check under the copy
            // lock before touching the target directory. Failures come back in the result object,
            // not as exceptions.
            WorkerThreadParameters para = null;
            TaskFeedbackFileActionResult result = new TaskFeedbackFileActionResult();

            lock (m_SyncRoot)
            {
                // Check, if worker process still exist
                WorkerThreadContainer worker;
                if (m_WorkerThreads.TryGetValue(processDescriptor.Task.GlobalId, out worker))
                {
                    para = worker.Parameters;
                    if (para.TaskParams.Cancelled)
                    {
                        result.Result = TaskFeedbackFileActionResult.TaskFeedbackResult.TaskCanceled;
                        result.Status.AddError("The task has already been canceled.");
                        return result;
                    }
                }
                else
                {
                    result.Result = TaskFeedbackFileActionResult.TaskFeedbackResult.TaskCanceled;
                    result.Status.AddError("Failed to process file action. The given process descriptor is not available <task_Id=<{0}>".Format(processDescriptor.Task.GlobalId));
                    return result;
                }
            }
            lock (m_MoveResultToTargetSyncRoot)
            {
                // The ProcessDescriptor overload only looks for the task in the local worker
                // table. A task removed between the two locks is reported as cancelled.
                if (CheckTaskOwnerShip(para.ProcessIdentifier) && !para.TaskParams.Cancelled)
                {
                    // Path.Combine returns the second path unchanged when it is rooted, and ..
                    // segments can climb upward, so the containment check below is what keeps the
                    // destination under TargetDir.
                    string destinationPath = Path.Combine(para.TaskParams.TargetDir, fileAction.Destination);
                    if (!IsPathInsideDirectory(destinationPath, para.TaskParams.TargetDir))
                    {
                        result.Result = TaskFeedbackFileActionResult.TaskFeedbackResult.TaskException;
                        result.Status.AddError("The file action destination <{0}> is outside of the target directory.".Format(fileAction.Destination));
                        return result;
                    }

                    ValuePair<long, long> bytesCopied;
                    int filesCopied;
                    // CopyFile handles a directory or a single file and adds the bytes to the
                    // task's DataCopied totals. Those totals later decide whether the Move Result
                    // step counts as done or is skipped.
                    Microsoft.UltraCam.Core.Managed.Status st = CopyFile(out bytesCopied, out filesCopied, fileAction.Source, destinationPath, fileAction.CopyAction, para);
                    if (st.HasError())
                    {
                        result.Result = TaskFeedbackFileActionResult.TaskFeedbackResult.TaskException;
                        result.Status.Add(st);
                    }
                }
                else
                {
                    result.Result = TaskFeedbackFileActionResult.TaskFeedbackResult.TaskCanceled;
                    result.Status.AddError("The task has already been canceled.");
                }
            }

            return result;
        }

        public void SetExecutionProgress(ProcessDescriptor processDescriptor, ExecutionProgress progress)
        {
            try
            {
                // Progress is only forwarded; a failure is logged here and never reaches the
                // calling task process.
                m_TaskUpdate.SetExecutionProgress(processDescriptor, progress);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to forward task execution progress to coordinator.");
            }
        }

        public TaskUpdateResultData CommitOutputFileSets(ProcessDescriptor processDescriptor, List<FileSetEntity> entities, Guid batchId)
        {
            TaskUpdateResultData result = new TaskUpdateResultData();
            try
            {
                // This feedback transfer is a direct call to the coordinator hosted service
                // ... i.e. using the thread of the node's host service! Thus, we need to
                // synchronize the access.

                IProxyTaskResult tur;
                lock (m_CommitFileSetsSyncRoot)
                {
                    // The coordinator's result value is always passed back. On error the message
                    // says either that communication failed or gives the coordinator's own error
                    // text.
                    tur = m_TaskUpdate.CommitOutputFileSets(processDescriptor, entities, batchId);
                    result.ResultValue = tur.Result.ResultValue;

                    if (tur.HasError)
                    {
                        if (tur.HasCommError)
                        {
                            result.ErrorMessage = "Communication error";
                        }
                        else
                        {
                            result.ErrorMessage = tur.Result.ErrorMessage;
                        }
                        Tracer.Error(string.Format("Failed to commit file set entities to coordinator (err={0}).", result.ResultValue));
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to commit file set entities to coordinator.");
                // An exception becomes UnexpectedError with the exception message, so callers get
                // a result object in every case.
                result.ErrorMessage = string.Format("Unexpected exception (ex={0})", (string.IsNullOrEmpty(ex.Message) ? string.Empty : ex.Message));
                result.ResultValue = TaskUpdateResult.UnexpectedError;
            }
            return result;
        }

        public TaskUpdateResultData CommitBatch(ProcessDescriptor processDescriptor, BatchEntity entity)
        {
            TaskUpdateResultData result = new TaskUpdateResultData();
            try
            {
                // This feedback transfer is a direct call to the coordinator hosted service
                // ... i.e. using the thread of the node's host service! Thus, we need to
                // synchronize the access.

                List<BatchEntity> entities = new List<BatchEntity>();
                // The single batch is wrapped in a list because the coordinator call takes a list.
                entities.Add(entity);

                IProxyTaskResult tur;
                lock (m_CommitFileSetsSyncRoot)
                {
                    // Unlike file set commits, only a communication error fills in the error
                    // message; other failures are reported only through the result value.
                    tur = m_TaskUpdate.CommitOutputBatches(processDescriptor, entities);
                    result.ResultValue = tur.Result.ResultValue;

                    if (tur.HasCommError)
                    {
                        result.ErrorMessage = "Communication error";
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to commit batch entities to coordinator.");
                result.ErrorMessage = "Communication exception";
                result.ResultValue = TaskUpdateResult.UnexpectedError;
            }

            return result;
        }

        public bool GetOutputBatches(out List<BatchEntity> batches, ProcessDescriptor processDescriptor, string jobDestinationPath)
        {
            // The out list is created before anything else, so callers get an empty list rather
            // than null on every false return.
            batches = new List<BatchEntity>();
            try
            {
                // Batches are read only for a task that still runs on this worker; an unknown task
                // returns false.
                if (!CheckTaskOwnerShip(processDescriptor))
                    return false;

                // This feedback transfer is a direct call to the coordinator hosted service
                // ... i.e. using the thread of the node's host service! Thus, we need to
                // synchronize the access.
                lock (m_CommitFileSetsSyncRoot)
                {
                    batches.AddRange(JobDataSetFileControl.GetOutputBatches(processDescriptor.Task.JobId, jobDestinationPath));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected exception to receive batches from coordinator.");
            }
            return false;
        }

        /// <inheritdoc/>
        public bool GetFileSets(out List<FileSetEntity> fileSets, ProcessDescriptor processDescriptor, 
            string jobDestinationPath, List<Guid> fileSetIDsToSyncFromInputRepository, List<Guid> fileSetIDsToSyncFromOutputRepository)
        {
            // Same rules as GetOutputBatches: empty list on failure, and false when the task is no
            // longer in the worker table.
            fileSets = new List<FileSetEntity>();
            try
            {
                if (!CheckTaskOwnerShip(processDescriptor))
                    return false;

                // This feedback transfer is a direct call to the coordinator hosted service
                // ... i.e. using the thread of the node's host service! Thus, we need to
                // synchronize the access.
                lock (m_CommitFileSetsSyncRoot)
                {
                    fileSets.AddRange(JobDataSetFileControl.GetFileSets(jobDestinationPath, fileSetIDsToSyncFromInputRepository, fileSetIDsToSyncFromOutputRepository));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected exception to receive file-sets from coordinator.");
            }
            return false;
        }
        #endregion / IWcfTaskProcessing

        #region Private methods

        private bool InitializeTaskProcessingServiceHost()
        {
            // The host is created outside the try, so the field is set even if opening fails, and
            // Stop can still call Abort on it.
            m_TaskProcessingServiceHost = new ServiceHost(this);
            try
            {
                var hostInfo = new HostInfo
                {
                    Host = Dns.GetHostName(),
                    Port = UmfConfiguration.NodeSvcPortNumber
                };

                // Opening 'Task Processing' service...

                Uri address = ConfigTaskProcessing<NetTcpBinding>.GetEndpointAddress(hostInfo).Uri;
                // The same contract is exposed on both TCP and a named pipe. The address for both
                // is built from the local host name and the configured node service port.
                m_TaskProcessingServiceHost.AddServiceEndpoint(typeof(IWcfTaskProcessing), ConfigTaskProcessing<NetTcpBinding>.GetBinding(), address);
                Tracer.Info("Hosting task processing service (address=<" + address.ToString() + ">)...");

                address = ConfigTaskProcessing<NetNamedPipeBinding>.GetEndpointAddress(hostInfo).Uri;
                m_TaskProcessingServiceHost.AddServiceEndpoint(typeof(IWcfTaskProcessing), ConfigTaskProcessing<NetNamedPipeBinding>.GetBinding(), address);

                // Open fails if it takes longer than this timeout, and the false return then marks
                // the service unhealthy in Start.
                m_TaskProcessingServiceHost.OpenTimeout = new TimeSpan(0, 0, UMNode.OPENING_TIMEOUT_SEC);

                m_TaskProcessingServiceHost.Open();

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected exception while initializing 'Task Processing' service.");
                return false;
            }
        }

        private bool InitializeTaskExecutionServiceHost()
        {
            m_TaskExecutionServiceHost = new ServiceHost(this);
            try
            {
                var hostInfo = new HostInfo
                {
                    Host = Dns.GetHostName(),
                    Port = UmfConfiguration.NodeSvcPortNumber
                };

                // Opening 'Task Execution Feedback' service...
                m_TaskExecutionServiceHost.Faulted += HandleTaskExecutionServiceHostFaulted;
                // The state handlers are attached before Open, so a fault during or after opening
                // is logged.
                m_TaskExecutionServiceHost.Closing += HandleTaskExecutionServiceHostClosing;
                m_TaskExecutionServiceHost.Closed += HandleTaskExecutionServiceHostClosed;

                Uri address = ConfigTaskExecutionFeedback.GetEndpointAddress(hostInfo, "").Uri;
                // The feedback and request contracts share this one host, and so share its state
                // and its timeout.
                m_TaskExecutionServiceHost.AddServiceEndpoint(typeof(IWcfTaskExecutionFeedback), ConfigTaskExecutionFeedback.GetBinding(), address);

                address = ConfigTaskExecutionRequest.GetEndpointAddress(hostInfo, "").Uri;
                m_TaskExecutionServiceHost.AddServiceEndpoint(typeof(IWcfTaskExecutionRequest), ConfigTaskExecutionRequest.GetBinding(), address);

                m_TaskExecutionServiceHost.OpenTimeout = new TimeSpan(0, 0, UMNode.OPENING_TIMEOUT_SEC);
                m_TaskExecutionServiceHost.Open();

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected exception while initializing 'Task Execution Feedback' service.");
                return false;
            }
        }

        private static bool IsPathInsideDirectory(string path, string baseDir)
        {
            // Both paths are normalized to full paths and given one trailing separator, so C:\out\
            // does not match C:\output\x. An empty base counts as the current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            string fullPathWithSeparator = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Case-insensitive prefix test. For example, base C:\out and path C:\out\..\x\a.tif
            // resolve to C:\out\ and C:\x\a.tif\, so the result is false. The base directory
            // itself passes.
            return fullPathWithSeparator.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private void HandleTaskExecutionServiceHostFaulted(object sender, EventArgs e)
        {
            // The three host handlers only log the state change and take no recovery action.
            Tracer.Warning("The 'Task Execution Feedback' service reached the faulted state.");
        }

        private void HandleTaskExecutionServiceHostClosing(object sender, EventArgs e)
        {
            Tracer.Warning("The 'Task Execution Feedback' service reached the closing state.");
        }

        private void HandleTaskExecutionServiceHostClosed(object sender, EventArgs e)
        {
            Tracer.Warning("The 'Task Execution Feedback' service reached the closed state.");
        }

        private void RemoveWorkerThread(string id)
        {
            WorkerThreadContainer worker;
            // Callers hold m_SyncRoot; AfterWorkerThreadFinished is the only caller. A missing id
            // is ignored, and a found container is removed from the table before it is disposed.
            m_WorkerThreads.TryGetValue(id, out worker);

            if (worker != null)
            {
                m_WorkerThreads.Remove(id);
                worker.Dispose();
            }
        }

        /// <summary>
        /// Body of each worker thread. It runs the steps in a fixed order, records each step's exit
        /// code into the task result, and always ends with the cleanup step that deletes the
        /// working directory. A failed Initialize returns early; an error in Pre-Execute skips
        /// Execute; Post-Execute runs whenever Initialize succeeded and the task was not cancelled
        /// first.
        /// </summary>
        private void WorkerThreadFunction(WorkerThreadParameters parameters)
        {
            // Tracks the step that is currently running, so the outer catch can attach an
            // unexpected exception to the right step.
            ExecutionStep executionStep = null;
            try
            {
                // Create a new execution step helper instance
                ExecutionStepHelper executionStepHelper = new ExecutionStepHelper();
                // The helper is stored in the parameters, so Execute and CopyFile can find the
                // Execute and Move Result steps of this task.
                parameters.ExecutionStepHandle = executionStepHelper;

                // Add a step to represent the initialize phase
                var step = new ExecutionStep()
                {
                    Description = "Initialize"
                };
                executionStep = step;

                TaskDefinition executableTask = null;

                try
                {
                    // Execute the initialize step
                    executionStepHelper.SetStarted();
                    LogStartExecutionStep(parameters.Context, step);

                    // A return here still runs the finally below first, then the outer cleanup;
                    // Post-Execute does not run.
                    Initialize(out executableTask, parameters, step);
                    if (step.HasError)
                        return;
                }
                catch (ThreadAbortException)
                {
                    // In .NET Framework a ThreadAbortException is raised again at the end of each
                    // catch block, so after marking the step skipped control moves on to the outer
                    // ThreadAbortException handler.
                    executionStepHelper.SetSkipped(step, true);
                    step.AddSystemError("Skipped on user demand.");
                }
                catch (Exception ex)
                {
                    step.AddSystemError("Unexpected exception (Details: " + ex.Message + ").");
                    LogExceptionExecutionStep(parameters.Context, step, ex);

                    LogError(parameters.Context, ex, "Unexpected exception within INITIALIZATION step.");
                    return;
                }
                finally
                {
                    // Finalize the initialize step
                    executionStepHelper.SetFinished(step);

                    // The Initialize step becomes part of the task result only when it failed; a
                    // successful Initialize is only logged.
                    if (step.HasError)
                    {
                        parameters.ApplyExecutionStepResult(step);
                        parameters.ProcessTaskResult.ApplyExitCode(step.ExitCode);
                    }
                    LogFinishExecutionStep(parameters.Context, step);
                }

                // Check for operation cancellation...
                if (parameters.TaskParams.Cancelled)
                    return;

                // Add the standard execution steps to the result descriptor
                executionStepHelper.AddExecutionStep(ExecutionStepHelper.ExecutionStepType.PreExecute, parameters.AddExecutionStep("Pre-Execute"));
                executionStepHelper.AddExecutionStep(ExecutionStepHelper.ExecutionStepType.Execute, parameters.AddExecutionStep("Execute"));
                executionStepHelper.AddExecutionStep(ExecutionStepHelper.ExecutionStepType.MoveResult, parameters.AddExecutionStep("Move Result"));
                executionStepHelper.AddExecutionStep(ExecutionStepHelper.ExecutionStepType.PostExecute, parameters.AddExecutionStep("Post-Execute"));

                // Exceptions that Pre-Execute, Execute or Move Result rethrow are swallowed by the
                // bare catch at the end of this try, so the finally below can still run
                // Post-Execute.
                try
                {
                    // PRE-EXECUTION
                    step = executionStepHelper.GetExecutionStep(ExecutionStepHelper.ExecutionStepType.PreExecute);
                    executionStep = step;

                    try
                    {
                        // Execute the pre-execute step
                        executionStepHelper.SetStarted();
                        LogStartExecutionStep(parameters.Context, step);

                        PreExecute(parameters, executableTask, step);
                    }
                    catch (ThreadAbortException)
                    {
                        executionStepHelper.SetSkipped(step, true);
                        step.AddSystemError("Skipped on user demand.");
                    }
                    catch (Exception ex)
                    {
                        step.AddSystemError("Unexpected exception (Details: " + ex.Message + ").");
                        LogExceptionExecutionStep(parameters.Context, step, ex);

                        throw;
                    }
                    finally
                    {
                        // Finalize the pre-execute step
                        executionStepHelper.SetFinished(step);
                        // ApplyExitCode folds each step's exit code into the task result after
                        // every step, whatever the step's outcome.
                        parameters.ProcessTaskResult.ApplyExitCode(step.ExitCode);
                        LogFinishExecutionStep(parameters.Context, step);
                    }

                    // Check for operation cancellation...
                    if (parameters.TaskParams.Cancelled)
                        return;

                    // Execute and Move Result run only when Pre-Execute had no error; otherwise
                    // the Execute step is marked skipped and Move Result is left untouched.
                    if (!step.HasError)
                    {
                        TaskExecutionResult taskExecutionResult = null;
                        // EXECUTION
                        step = executionStepHelper.GetExecutionStep(ExecutionStepHelper.ExecutionStepType.Execute);
                        executionStep = step;

                        bool executionSucceeded = false;
                        try
                        {
                            // Execute the execution step
                            executionStepHelper.SetStarted();
                            LogStartExecutionStep(parameters.Context, step);

                            executionSucceeded = Execute(out taskExecutionResult, parameters, executableTask);
                        }
                        catch (ThreadAbortException)
                        {
                            executionStepHelper.SetSkipped(step, true);
                            step.AddSystemError("Skipped on user demand.");
                        }
                        catch (Exception ex)
                        {
                            step.AddSystemError("Unexpected exception (Details: " + ex.Message + ").");
                            LogExceptionExecutionStep(parameters.Context, step, ex);

                            throw;
                        }
                        finally
                        {
                            // Finalize the execution step
                            if (!executionSucceeded)
                                executionStepHelper.SetFinished(step);
                            else
                                step.Finished = true;

                            // Before this, a successful Execute step keeps the duration and codes
                            // that Execute copied from the executor's result file and is only
                            // flagged finished; a failed one is finalized by the helper.
                            parameters.ProcessTaskResult.ApplyExitCode(step.ExitCode);
                            LogFinishExecutionStep(parameters.Context, step);
                        }

                        try
                        {
                            // MOVE RESULT
                            step = executionStepHelper.GetExecutionStep(ExecutionStepHelper.ExecutionStepType.MoveResult);
                            // Move Result is required when either a target directory or a target
                            // logging directory is set.
                            step.Required = (!string.IsNullOrEmpty(executableTask.TargetDir) || !string.IsNullOrEmpty(executableTask.TargetLoggingDir));
                            executionStep = step;

                            if (!parameters.TaskParams.Cancelled && step.Required)
                            {
                                bool haveToMoveResults = false;
                                bool haveToMoveLogs = false;

                                try
                                {

                                    // Results are copied only after a successful execution, when a
                                    // target is set and the result tree holds at least one file.
                                    // Logs are copied even after a failure, into the logging
                                    // target or, when that is empty, into the main target.
                                    haveToMoveResults = executionSucceeded && Directory.Exists(executableTask.ResultDirectory) && !string.IsNullOrEmpty(executableTask.TargetDir) && (Directory.GetFiles(executableTask.ResultDirectory, "*.*", SearchOption.AllDirectories).Count() > 0);
                                    haveToMoveLogs = Directory.Exists(executableTask.LoggingDirectory) && (!string.IsNullOrEmpty(executableTask.TargetLoggingDir) || !string.IsNullOrEmpty(executableTask.TargetDir)) && (Directory.GetFiles(executableTask.LoggingDirectory, "*.*", SearchOption.AllDirectories).Count() > 0);
                                }
                                catch (Exception ex)
                                {
                                    step.AddSystemError("Failed to evaluate the result files to move to the destination path.");
                                    LogExceptionExecutionStep(parameters.Context, step, ex);
                                }

                                if (haveToMoveResults || haveToMoveLogs)
                                {
                                    // Execute the move result step
                                    lock (m_MoveResultToTargetSyncRoot)
                                    {
                                        // Ownership and cancellation are checked again inside the
                                        // copy lock, so a task aborted or removed meanwhile copies
                                        // nothing.
                                        if (CheckTaskOwnerShip(parameters.ProcessIdentifier) && !parameters.TaskParams.Cancelled)
                                        {
                                            LogStartExecutionStep(parameters.Context, step);
                                            if (haveToMoveResults)
                                            {
                                                ValuePair<Int64, Int64> bytesTransferredResult = null;
                                                MoveResult(out bytesTransferredResult, parameters, step, executableTask);
                                            }

                                            if (haveToMoveLogs)
                                            {
                                                ValuePair<Int64, Int64> bytesTransferredLogs = null;
                                                MoveLogs(out bytesTransferredLogs, parameters, step, executableTask);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (executionSucceeded)
                                    {
                                        // A successful run with no bytes copied so far is marked
                                        // skipped. If files already went out through
                                        // ProcessFileAction during execution, the step stays
                                        // active, so the summary below reports them.
                                        if (parameters.DataCopied.Value2 <= 0)
                                        {
                                            executionStepHelper.SetSkipped(step, false);
                                            step.Log.AddDebugInfo("Skipped --> no pending result files to move.");
                                        }
                                    }
                                    else
                                    {
                                        executionStepHelper.SetSkipped(step, false);
                                        step.AddSystemError("Skipped due to a previous error.");
                                    }
                                }

                                // The rate divides by at least one second. For example, 500 MB in
                                // 0.4 s gives 500.00MB/s, and 300 MB of 400 MB in 10 s gives
                                // "300.00MB of 400.00MB @ 30.00MB/s"; when both totals are equal,
                                // only one size is printed.
                                double dataCopiedMB = parameters.DataCopied.Value2 > 0 ? Converter.Convert(parameters.DataCopied.Value2, UnitBinary.BYTE, UnitBinary.MEGA) : 0;
                                double dataToCopyMB = parameters.DataCopied.Value1 > 0 ? Converter.Convert(parameters.DataCopied.Value1, UnitBinary.BYTE, UnitBinary.MEGA) : 0;
                                double rateMBperSec = dataCopiedMB / Math.Max(1, step.Duration.TotalSeconds);

                                string resultData;
                                if (dataToCopyMB != dataCopiedMB)
                                    resultData = "{0}MB of {1}MB @ {2}MB/s".Format(dataCopiedMB.ToString("F02"), dataToCopyMB.ToString("F02"), rateMBperSec.ToString("F02"));
                                else
                                    resultData = "{0}MB @ {1}MB/s".Format(dataCopiedMB.ToString("F02"), rateMBperSec.ToString("F02"));

                                if (!step.Skipped)
                                {
                                    // The totals add up every CopyFile call of this task,
                                    // including those from ProcessFileAction. Value1 is bytes to
                                    // copy and Value2 bytes copied, so equal totals mean every
                                    // file arrived.
                                    step.Finished = (parameters.DataCopied.Value2 == parameters.DataCopied.Value1);
                                    if (!step.HasError)
                                    {
                                        step.Log.AddDebugInfo("Result successfully moved (" + resultData + ").");
                                        LogFinishExecutionStep(parameters.Context, step);
                                    }
                                    else
                                    {
                                        step.Log.AddWarning("Result moved with errors (" + resultData + ").");
                                    }
                                }
                                else
                                {
                                    if (parameters.DataCopied.Value2 > 0)
                                    {
                                        step.Log.AddDebugInfo("Intermediate files already moved (" + resultData + ").");
                                    }
                                }
                            }
                            else
                            {
                                // A cancellation with targets set is recorded as a skipped step
                                // with an error, so the result shows that output was not
                                // delivered.
                                if (step.Required)
                                {
                                    executionStepHelper.SetSkipped(step, false);
                                    step.AddSystemError("Task execution has been canceled.");
                                }
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            executionStepHelper.SetSkipped(step, true);
                            step.AddSystemError("Skipped on user demand.");
                        }
                        catch (Exception ex)
                        {
                            step.AddSystemError("Unexpected exception (Details: " + ex.Message + ").");
                            LogExceptionExecutionStep(parameters.Context, step, ex);

                            throw;
                        }
                        finally
                        {
                            // Finalize the move result step
                            step.Finished = true;
                            // Every path out of the Move Result block ends here with the step
                            // flagged finished and its exit code applied.
                            parameters.ProcessTaskResult.ApplyExitCode(step.ExitCode);
                            LogFinishExecutionStep(parameters.Context, step);
                        }
                    }
                    else
                    {
                        // Skip execution
                        step = executionStepHelper.GetExecutionStep(ExecutionStepHelper.ExecutionStepType.Execute);

                        executionStepHelper.SetSkipped(step, false);
                        step.AddSystemError("Skipped due to a previous error.");
                        LogFinishExecutionStep(parameters.Context, step);
                    }
                }
                catch (Exception)
                {
                    // Ignore here, because of post execution
                }
                finally
                {
                    try
                    {
                        // POST-EXECUTION
                        step = executionStepHelper.GetExecutionStep(ExecutionStepHelper.ExecutionStepType.PostExecute);
                        executionStep = step;

                        // Execute the post-execute step
                        executionStepHelper.SetStarted();
                        LogStartExecutionStep(parameters.Context, step);

                        try
                        {
                            // A null result from PostExecute means the task has no post step, so
                            // the step is marked not required instead of taking codes and logs.
                            TaskResult postExecute = executableTask.PostExecute(m_CacheController);
                            if (postExecute != null)
                            {
                                step.ExitCode = postExecute.ExitCode;
                                step.CustomExitCode = postExecute.CustomExitCode;
                                step.Log = postExecute.ProcessLog;
                            }
                            else
                            {
                                step.Required = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            step.AddSystemError("Unexpected exception (Details: " + ex.Message + ").");
                            LogExceptionExecutionStep(parameters.Context, step, ex);

                            // The rethrow passes the inner finally and the outer one, which
                            // releases the task definition, and ends in the top-level catch, so
                            // the state is not set to Finished on that path.
                            throw;
                        }
                        finally
                        {
                            // Finalize the post-execute step
                            executionStepHelper.SetFinished(step);
                            parameters.ProcessTaskResult.ApplyExitCode(step.ExitCode);
                            LogFinishExecutionStep(parameters.Context, step);
                        }
                    }
                    finally
                    {
                        // Release the task definition instance
                        executableTask = null;
                    }
                }

                // Update task state according to the task process return code
                parameters.ProcessTaskResult.State = TaskState.Finished;

                if (parameters.ProcessTaskResult.IsOk)
                {
                    LogInfo(parameters.Context, "Task execution finished successfully.");
                }
                else
                {
                    LogError(parameters.Context, "Task execution failed (proc_exit_code=<{0}>).".Format(parameters.ProcessTaskResult.ExitCode));
                }
            }
            catch (ThreadAbortException)
            {
                // Occurs, when task was aborted by the user or node
            }
            catch (Exception ex)
            {
                // An exception that escaped the steps is recorded on the current step, or on a new
                // Process Task step if none started yet, unless the task was already marked
                // finished.
                if (parameters.ProcessTaskResult.State != TaskState.Finished)
                {
                    if (executionStep == null)
                        executionStep = parameters.ProcessTaskResult.AddExecutionStep("Process Task");
                    Microsoft.UltraCam.Core.Managed.Status status = new Microsoft.UltraCam.Core.Managed.Status();
                    status.AddError("Unexpected exception during task processing. Details: " + ex.Message);
                    executionStep.AddSystemError(status);
                    executionStep.Finished = true;
                    parameters.ProcessTaskResult.ApplyExitCode(executionStep.ExitCode);
                }
            }
            finally
            {
                // Cleanup runs on every path, including early returns and aborts. A directory that
                // cannot be deleted is logged as a warning on the cleanup step, and the step joins
                // the task result only if it ends up with an error.
                ExecutionStep cleanup = new ExecutionStep()
                {
                    Description = "Process Cleanup"
                };

                // Start working directory cleanup
                try
                {
                    LogStartExecutionStep(parameters.Context, cleanup);                  
                    if (!DeleteWorkingDirectory(parameters.TaskParams.WorkingDir, parameters.Context))
                    {
                        var status = new Microsoft.UltraCam.Core.Managed.Status();
                        status.AddError("Cannot delete Working Directory {0}".Format(parameters.TaskParams.WorkingDir));
                        cleanup.AddSystemWarning(status);
                    }
                    // The first finish log treats errors as warnings; the finally logs the step a
                    // second time at normal levels.
                    LogFinishExecutionStep(parameters.Context, cleanup, true);
                }
                catch (Exception ex)
                {
                    LogExceptionExecutionStep(parameters.Context, cleanup, ex);
                }
                finally
                {
                    // Finalize the cleanup step
                    cleanup.Finished = true;

                    if (cleanup.HasError)
                    {
                        parameters.ProcessTaskResult.AddExecutionStep(cleanup);
                        parameters.ProcessTaskResult.ApplyExitCode(cleanup.ExitCode);
                    }
                    LogFinishExecutionStep(parameters.Context, cleanup);
                }
            }
        }

        private void Initialize(out TaskDefinition executableTask, WorkerThreadParameters parameters, ExecutionStep executionStep)
        {
            executableTask = null;
            // Sets the result state, moves the task's process record from Initializing to Starting
            // and notifies listeners before the slower deserialization and directory setup.
            parameters.ProcessTaskResult.State = TaskState.Initialising;

            string key = parameters.ProcessIdentifier.Task.GlobalId;
            lock (m_SubServiceStatus)
            {
                m_SubServiceStatus.NodeInfo.ProcessInfo.SetState(key, WorkerThreadState.Starting);
            }

            StateChanged?.Invoke(this);
           
            // The plugin type comes from the table built in Initialize. StartTask has already
            // checked that the id is a key, so the lookup cannot miss for an accepted task.
            executableTask = TaskDefinition.Deserialize(parameters.TaskParams, m_KnownPlugins[parameters.TaskParams.TypeGuid].Value1.Type);

            // Create working directory structure
            if (!CreateWorkingDirectories(executableTask, parameters.Context))
            {
                // A failed directory setup does not throw; it marks the step with an error, and
                // WorkerThreadFunction then returns before Pre-Execute.
                executionStep.AddSystemError(TaskExecutionEnvironment.Error.ERROR_CREATE_WORKINGDIR);
            }
        }

        private void PreExecute(WorkerThreadParameters parameters, TaskDefinition executableTask, ExecutionStep executionStep)
        {
            // A null result means the task has no pre step. Otherwise the step takes over the
            // task's exit codes and log, and marks itself required.
            TaskResult preExecute = executableTask.PreExecute(m_CacheController);
            if (preExecute != null)
            {
                executionStep.Required = true;

                executionStep.ExitCode = preExecute.ExitCode;
                executionStep.CustomExitCode = preExecute.CustomExitCode;
                executionStep.Log = preExecute.ProcessLog;
            }
            else
            {
                executionStep.Required = false;
            }
        }

        private bool Execute(out TaskExecutionResult executionResult, WorkerThreadParameters parameters, TaskDefinition executableTask)
        {
            // Writes the task parameters to a file, runs the executor process, waits for it while
            // polling for cancellation, reads back its result file on exit code 0, and returns
            // true only if the Execute step ends without error. Most failures are recorded on the
            // step and return false instead of throwing.
            executionResult = null;
            ExecutionStep executionStep = parameters.ExecutionStepHandle.GetExecutionStep(ExecutionStepHelper.ExecutionStepType.Execute);

            try
            {
                // Write task parameter file for the worker process executor
                FileStream stream = null;
                try
                {
                    // FileMode.Create replaces a parameter file left from an earlier run at the
                    // same path.
                    stream = new FileStream(TaskExecutionEnvironment.GetTaskParamFilePath(parameters.TaskParams), FileMode.Create);
                    DataContractSerializer serializer = new DataContractSerializer(typeof(TaskExecutorProcessParams));

                    TaskExecutorProcessParams processParams = new TaskExecutorProcessParams()
                    {
                        PipelineName = parameters.TaskParams.PipelineName,
                        JobContextName = parameters.TaskParams.JobContextName,
                        ProcessIdentifier = parameters.ProcessIdentifier,
                        TaskParameters = executableTask.Serialize()
                    };
                    serializer.WriteObject(stream, processParams);
                }
                catch (Exception ex)
                {
                    executionStep.AddSystemError(TaskExecutionEnvironment.Error.ERROR_WRITE_TASKDEFINITION);
                    LogError(parameters.Context, ex, "Unexpected exception while writing the task definition file.");

                    return false;
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                    stream = null;
                }

                Process process = null;
                int processExitCode = -1;

                // build a log sink, that will send its output only in case of error
                StringBuilder stdOut = new StringBuilder();
                StringBuilder stdErr = new StringBuilder();
                
                try
                {
                    Microsoft.UltraCam.Core.Managed.Status taskExecutorInitStatus;
                    if (!InitTaskExecutor(out process, out taskExecutorInitStatus, parameters.TaskParams, parameters.Context))
                    {
                        executionStep.Log.Add(taskExecutorInitStatus);
                        executionStep.AddSystemError(TaskExecutionEnvironment.Error.ERROR_INIT_TASKEXECUTOR);

                        return false;
                    }

                    // Synchronous process execution

                    LogVerbose(parameters.Context, "Starting task execution process.");
                    
                    // The handlers are attached before Start, and the asynchronous reads begin
                    // right after it, so no early line is lost.
                    process.OutputDataReceived += (obj, args) =>
                    {
                        if (args != null && !string.IsNullOrEmpty(args.Data))
                            stdOut.AppendLine(args.Data);
                    };

                    process.ErrorDataReceived += (obj, args) =>
                    {
                        if (args != null && !string.IsNullOrEmpty(args.Data))
                            stdErr.AppendLine(args.Data);
                    };

                    if (process.Start())
                    {

                        // user JobOject to get access to the memory consumption of the process
                        using (Processing.Helper.JobOject peakmemtracker = new Processing.Helper.JobOject(process))
                        {
                            bool hasExited = false;

                            try
                            {
                                process.BeginOutputReadLine();
                                process.BeginErrorReadLine();

                                // Polls every 100 ms, so a cancellation is noticed within about
                                // that interval even while the process keeps running.
                                while (!parameters.TaskParams.Cancelled && !hasExited)
                                {
                                    process.WaitForExit(100);
                                    hasExited = process.HasExited;
                                }

                                if (!parameters.TaskParams.Cancelled)
                                {
                                    processExitCode = process.ExitCode;

                                    long? peakMemoryUsage = null;
                                    try
                                    {
                                        peakMemoryUsage = peakmemtracker.GetPeakMemoryUsage();
                                    }
                                    catch (Exception)
                                    {
                                        // keep this information only of respective operation succeeded
                                        // ignore failure.
                                    }

                                    // Exit code 0 means the executor wrote a result file; its
                                    // codes, log, duration and peak working directory size replace
                                    // those of the step.
                                    if (processExitCode == 0)
                                    {
                                        LogVerbose(parameters.Context, "Task execution process finished (proc_exit_code=<{0}>).".Format(processExitCode));

                                        // notify exit code evaluation
                                        try
                                        {
                                            stream = new FileStream(TaskExecutionEnvironment.GetTaskProcessStatusFilePath(parameters.TaskParams), FileMode.Open);
                                            DataContractSerializer serializer = new DataContractSerializer(typeof(TaskExecutionResult));
                                            executionResult = (TaskExecutionResult)serializer.ReadObject(stream);

                                            if (executionResult != null)
                                            {
                                                // accept system return code
                                                executionStep.ExitCode = executionResult.ExitCode;
                                                executionStep.CustomExitCode = executionResult.CustomExitCode;
                                                executionStep.Log = executionResult.ProcessLog;
                                                executionStep.Duration = executionResult.DurationExecutionStep;
                                                executionStep.PeakMemoryUsage = peakMemoryUsage;
                                                executionStep.PeakWorkingDirectoryUsage = executionResult.PeakWorkingDirectorySize;

                                                // accept feedback from embedded move result results
                                                ExecutionStep move = parameters.ExecutionStepHandle.GetExecutionStep(ExecutionStepHelper.ExecutionStepType.MoveResult);
                                                move.CustomExitCode = executionResult.StepMoveFiles.CustomExitCode;
                                                // The Move Result exit code is taken from the
                                                // executor only while it is still OK, so an earlier
                                                // error on that step is not overwritten.
                                                if (move.ExitCode == TaskReturnCode.OK)
                                                    move.ExitCode = executionResult.StepMoveFiles.ExitCode;
                                                move.Log.Add(executionResult.StepMoveFiles.Log);
                                            }
                                        }
                                        catch (ThreadAbortException)
                                        {
                                            // Occurs, when the task is aborted on user demand
                                        }
                                        catch (Exception ex)
                                        {
                                            executionStep.AddSystemError(TaskExecutionEnvironment.Error.ERROR_READ_TASKRESULT);
                                            LogError(parameters.Context, ex, "Unexpected exception while reading from process result file (file=<" + TaskExecutionEnvironment.GetTaskProcessStatusFilePath(parameters.TaskParams) + ">).");

                                            return false;
                                        }
                                        finally
                                        {
                                            if (stream != null)
                                            {
                                                stream.Close();
                                                stream.Dispose();
                                                stream = null;
                                            }
                                        }
                                    }
                                    else if (processExitCode == 1)
                                    {
                                        executionStep.AddSystemError(TaskExecutionEnvironment.Error.ERROR_TASK_EXECUTOR);
                                        LogError(parameters.Context, "Task execution process failed (proc_exit_code=<{0}>).".Format(processExitCode));

                                        return false;
                                    }
                                    else
                                    {
                                        executionStep.AddTaskError(ComponentType.TaskProcessHost, TaskExecutionEnvironment.Error.ERROR_TASK_EXECUTOR.code, "Task execution process failed. Details: The task seems to be crashed.");
                                        LogError(parameters.Context, "Task execution process seems to be crashed (proc_exit_code=<{0}>).".Format(processExitCode));

                                        return false;
                                    }
                                }
                                else
                                {
                                    // Cancelled while the process still ran: the step is marked
                                    // skipped with an error, and the finally kills the process.
                                    if (!hasExited)
                                    {
                                        // Add user interrupt
                                        executionStep.AddSystemError("Task execution step skipped on user request.");
                                        executionStep.Skipped = true;
                                    }
                                }
                            }
                            finally
                            {
                                if (!hasExited)
                                {
                                    process.Kill();
                                }
                            }
                        }
                    }
                    else
                    {
                        executionStep.AddSystemError(TaskExecutionEnvironment.Error.ERROR_START_TASKEXECUTOR);
                        LogError(parameters.Context, "Failed to start task execution process (proc_exit_code=<{0}>).".Format(processExitCode));
                    }
                }
                catch (ThreadAbortException)
                {
                    // Occurs, when the task is aborted on user demand
                }
                catch (Exception ex)
                {
                    executionStep.AddSystemError("Unexpected exception during task execution process. Details: " + ex.Message);
                    LogExceptionExecutionStep(parameters.Context, executionStep, ex);
                }
                finally
                {
                    if (process != null)
                    {
                        // The outer finally checks again, so a process left running by an
                        // exception is killed before it is disposed.
                        if (!process.HasExited)
                        {
                            try
                            {
                                process.Kill();
                            }
                            catch (Exception ex)
                            {
                                LogError(parameters.Context, ex, "Unexpected exception while aborting task execution.");
                            }
                        }
                        try
                        {
                            process.Dispose();
                        }
                        catch (Exception ex)
                        {
                            LogError(parameters.Context, ex, "Unexpected exception while disposing task process.");
                        }
                    }

                    // The exit code stays -1 when the process failed to start, was cancelled or
                    // threw, so all of these forward the output on the failure path, stderr as
                    // errors.
                    if (processExitCode == 0)
                    {
                        // task completed successfully => forward stdout/stderr as verbose logs (enabling Task Debugging)
                        TaskExecutionEnvironment.TraceStandardOutputsAsVerbose(stdOut, stdErr, parameters.Context);
                    }
                    else
                    {
                        // task failed => forward stdout as info log and stderr as error log
                        TaskExecutionEnvironment.TraceStandardOutputs(stdOut, stdErr, parameters.Context);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Occurs, when the task is aborted on user demand
            }
            catch (Exception ex)
            {
                executionStep.AddSystemError("Unexpected exception. Details: " + ex.Message);
                return false;
            }

            // Reached after the executor ran or after a cancellation. The return value is just
            // whether the step collected an error.
            return executionStep.HasError == false;
        }

        private bool MoveResult(out ValuePair<Int64, Int64> bytesMoved, WorkerThreadParameters parameters, ExecutionStep executionStep, TaskDefinition executableTask)
        {
            // sending results to target directory
            string msg = "Move Result (src=<" + executableTask.ResultDirectory + "> dest=<" + executableTask.TargetDir + ">).";
            // Copies the whole result directory into TargetDir. CopyAction.Copy leaves the sources
            // in place; the cleanup step deletes the working directory later.
            LogVerbose(parameters.Context, msg);

            int filesMoved;
            Microsoft.UltraCam.Core.Managed.Status st = CopyFile(out bytesMoved, out filesMoved, executableTask.ResultDirectory, executableTask.TargetDir, Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data.CopyAction.Copy, parameters);
            if (!st.IsOk())
            {
                if (!parameters.TaskParams.Cancelled)
                {
                    // The message depends on whether the task was cancelled, so a user abort is
                    // not reported as a copy failure.
                    executionStep.AddSystemError("Failed to move result to destination path.");
                }
                else
                {
                    executionStep.AddSystemError("Skipped on user request.");
                    LogError(parameters.Context, "Move result skipped on user request.");
                }
                return false;
            }
            return true;
        }

        private bool MoveLogs(out ValuePair<Int64, Int64> bytesMoved, WorkerThreadParameters parameters, ExecutionStep executionStep, TaskDefinition executableTask)
        {
            // The logs go to the logging target when one is set and to the main target otherwise,
            // the same rule that decided haveToMoveLogs.
            string destination = !string.IsNullOrEmpty(executableTask.TargetLoggingDir) ? executableTask.TargetLoggingDir : executableTask.TargetDir;
            string msg = "Move log information (src=<" + executableTask.LoggingDirectory + "> dest=<" + destination + ">).";
            LogVerbose(parameters.Context, msg);

            int filesMoved;
            Microsoft.UltraCam.Core.Managed.Status st = CopyFile(out bytesMoved, out filesMoved, executableTask.LoggingDirectory, destination, Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data.CopyAction.Copy, parameters);
            if (!st.IsOk())
            {
                if (!parameters.TaskParams.Cancelled)
                {
                    executionStep.AddSystemError("Failed to move log information to destination path.");
                }
                else
                {
                    executionStep.AddSystemError("Skipped on user request.");
                    LogError(parameters.Context, "Move log information skipped on user request.");
                }
                return false;
            }
            else if (filesMoved > 0)
            {
                // The count of copied log files is logged only when at least one file was copied.
                executionStep.Log.AddDebugInfo("Moved " + filesMoved + " log file(s) to <" + destination + ">.");
            }
            return true;
        }

        private Microsoft.UltraCam.Core.Managed.Status CopyFile(out ValuePair<Int64, Int64> bytesCopied, out int filesCopied, string src, string dst, Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data.CopyAction copyAction, WorkerThreadParameters workerParameters)
        {

            Microsoft.UltraCam.Core.Managed.Status returnStatus = new Microsoft.UltraCam.Core.Managed.Status();

            filesCopied = 0;
            bytesCopied = new ValuePair<long, long>();
            // All copy time is added to this task's Move Result step, even when the copy comes
            // from ProcessFileAction during execution.
            ExecutionStep executionStepMove = workerParameters.ExecutionStepHandle.GetExecutionStep(ExecutionStepHelper.ExecutionStepType.MoveResult);
            DateTime dtStart = DateTime.Now;

            // File.GetAttributes throws if the source does not exist, so a missing source reaches
            // the caller's exception handling instead of this status.
            if ((File.GetAttributes(src) & FileAttributes.Directory) == FileAttributes.Directory)
            {
                if (!CopyDirectoryToDestination(out bytesCopied, out filesCopied, src, dst, copyAction, workerParameters.TaskParams, workerParameters.Context))
                {
                    returnStatus.AddError("Failed to copy directory <{0}> to destination <{1}>.".Format(src, workerParameters.TaskParams.TargetDir));
                }
            }
            else
            {
                if (!CopyFileToDestination(out bytesCopied, src, dst, copyAction, workerParameters.TaskParams, workerParameters.Context))
                {
                    returnStatus.AddError("Failed to copy file <{0}> to destination <{1}>.".Format(src, workerParameters.TaskParams.TargetDir));
                }
                else
                {
                    filesCopied++;
                }
            }

            executionStepMove.Duration += (DateTime.Now - dtStart);

            // The task's totals grow with every call, so the Move Result step later sees bytes to
            // copy and bytes copied over all copies of the task.
            workerParameters.DataCopied.Value1 += bytesCopied.Value1;
            workerParameters.DataCopied.Value2 += bytesCopied.Value2;

            return returnStatus;
        }

        private bool CopyDirectoryToDestination(out ValuePair<Int64, Int64> bytesCopied, out int filesCopied, string srcPath, string targetDir, Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data.CopyAction copyAction, TaskParams taskParams, MessageContext logContext)
        {
            // Returns true only if every file under the source tree was copied. An empty tree
            // gives true with zero bytes; a cancellation, an empty argument or an exception gives
            // false.
            bytesCopied = new ValuePair<long, long>(0, 0);
            filesCopied = 0;

            if (!string.IsNullOrEmpty(srcPath) && !string.IsNullOrEmpty(targetDir))
            {
                try
                {
                    DirectoryInfo srcDir = new DirectoryInfo(srcPath);
                    List<FileInfo> files2Move = new List<FileInfo>(srcDir.GetFiles("*", SearchOption.AllDirectories));
                    
                    // update the number of bytes of data to be transferred
                    bytesCopied.Value1 = files2Move.Sum(file=>file.Length);

                    try
                    {
                        // Loops over a copy of the list, so files that succeed can be removed from
                        // the original while iterating; whatever is left over are failed files.
                        foreach (FileInfo fileInfo in new List<FileInfo>(files2Move.ToArray()))
                        {
                            if (taskParams.Cancelled)
                                return false;

                            // Maps each file's folder into the target tree. For example, source
                            // C:\w\res with file C:\w\res\sub\a.tif gives target folder
                            // T:\out\sub\ and destination T:\out\sub\a.tif.
                            string dstPath = (fileInfo.DirectoryName + Path.DirectorySeparatorChar).Replace(srcDir.FullName, targetDir);

                            ValuePair<Int64, Int64> copiedBytes = new ValuePair<long, long>(0, 0);
                            if (CopyFileToDestination(out copiedBytes, fileInfo.FullName, Path.Combine(dstPath, fileInfo.Name), copyAction, taskParams, logContext))
                            {
                                bytesCopied.Value2 += copiedBytes.Value2;
                                files2Move.Remove(fileInfo);
                                filesCopied++; // update result 

                            }
                        }
                        return (files2Move.Count <= 0);
                    }
                    catch (ThreadAbortException)
                    {
                        // Occurs, when the task is aborted on user demand
                    }
                    catch (Exception ex)
                    {
                        LogError(logContext, ex, "Unexpected exception while moving process output to target directory.");
                    }
                }
                catch (ThreadAbortException)
                {
                    // Occurs, when the task is aborted on user demand
                    return false;
                }
            }
            return false;
        }

        private bool CopyFileToDestination(out ValuePair<Int64, Int64> bytesCopied, string srcFile, string dstFile, Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data.CopyAction copyAction, TaskParams taskParams, MessageContext logContext)
        {
            // Copies one file with overwrite and retries failures up to MaxRetryCopyFile times,
            // stopping early on cancellation. The destination folder is created as needed, and for
            // a move the source is deleted after a successful copy.
            bool copySuccess = false;
            bytesCopied = new ValuePair<long, long>(0, 0);

            if (!string.IsNullOrEmpty(srcFile) && !string.IsNullOrEmpty(dstFile))
            {
                try
                {
                    FileInfo srcFileInfo = new FileInfo(srcFile);
                    bytesCopied.Value1 = srcFileInfo.Length;
                    int numberOfErrors = 0;

                    while (!copySuccess && numberOfErrors < MaxRetryCopyFile && !taskParams.Cancelled)
                    {
                        try
                        {
                            FileInfo dstFileInfo = new FileInfo(dstFile);
                            if (!Directory.Exists(dstFileInfo.DirectoryName))
                                Directory.CreateDirectory(dstFileInfo.DirectoryName);

                            if (!taskParams.Cancelled)
                            {
                                // Success and bytes are recorded before the source is deleted, so
                                // a failed delete after a good copy still returns true; the loop
                                // ends because the copy succeeded.
                                File.Copy(srcFileInfo.FullName, dstFile, true);
                                copySuccess = true;
                                bytesCopied.Value2 += srcFileInfo.Length;
                                if (copyAction == Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data.CopyAction.Move)
                                    File.Delete(srcFileInfo.FullName);
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            // Occurs, when the task is aborted on user demand
                        }
                        catch (Exception ex)
                        {
                            numberOfErrors++;
                            LogError(logContext, ex, "Unexpected exception while moving process output to target directory.");
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // Occurs, when the task is aborted on user demand
                    return false;
                }
            }
            return copySuccess;
        }

        private void AfterWorkerThreadFinished(WorkerThreadParameters parameters)
        {
            LogInfo(parameters.Context, "Task execution finished.");

            lock (m_SyncRoot)
            {
                // The state is set and the worker removed under one lock, so once the slot is free
                // nothing can still find this task in the worker table.
                parameters.ProcessTaskResult.State = TaskState.Finished;
                RemoveWorkerThread(parameters.ProcessIdentifier.Task.GlobalId);
            }

            // The result is sent through an asynchronous delegate, so the worker thread can finish
            // without waiting for the coordinator; HandleTaskStateUpdated handles the reply.
            // Without a required update, the task's process record is closed right away.
            if (parameters.UpdateTaskStateRequired)
            {
                // request remote task update in its on thread, so that this thread returns to driver immediately.
                Func<IProxyTaskResult> update = () =>
                {
                    LogVerbose(parameters.Context, "Transfer task result.");
                    return m_TaskUpdate.SetFinished(parameters.ProcessIdentifier, parameters.ProcessTaskResult, parameters.Context);
                };
                update.BeginInvoke((IAsyncResult result) =>
                {
                    Func<IProxyTaskResult> updater = result.AsyncState as Func<IProxyTaskResult>;
                    HandleTaskStateUpdated(parameters.ProcessIdentifier, parameters.ProcessTaskResult, parameters.Context, updater.EndInvoke(result));
                }, update);
            }
            else
            {
                SetWorkerStateFinished(parameters.ProcessIdentifier, parameters.Context);
            }
        }

        private bool InitTaskExecutor(out Process process, out Microsoft.UltraCam.Core.Managed.Status status, TaskParams parameters, MessageContext msgContext)
        {
            return TaskExecutionEnvironment.InitTaskExecutor(out process, out status, parameters, msgContext);
        }

        private bool CreateWorkingDirectories(TaskDefinition parameters, MessageContext messageContext)
        {
            try
            {
                // Exceptions from directory preparation are logged with the working path and
                // turned into false, which Initialize records as a step error.
                return TaskExecutionEnvironment.PrepareEnvironment(parameters);
            }
            catch (Exception ex)
            {
                LogError(messageContext, ex, "Unexpected Exception while creating working directory structure. (path=<" + parameters.WorkingDirectory + ">)");
                return false;
            }
        }

        private bool DeleteWorkingDirectory(string workingDir, MessageContext messageContext)
        {
            bool success = false;

            int tryIndex = 0;
            // A directory that does not exist counts as deleted on the first attempt.
            while (tryIndex <= MAX_TRIES_DELETE_WORKING_DIR && !success)
            {
                try
                {
                    if (Directory.Exists(workingDir))
                    {
                        // Remove read only flag from all files
                        foreach (string file in Directory.GetFiles(workingDir, "*.*", SearchOption.AllDirectories))
                        {
                            FileAttributes attributes = File.GetAttributes(file);
                            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                try
                                {
                                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                                }
                                catch (Exception ex)
                                {
                                    LogError(messageContext, ex, "Unexpected exception while setting file attributes. (path=<" + file + ">)");
                                }
                            }
                        }

                        // Recursively delete all files and directories
                        Directory.Delete(workingDir, true);
                    }

                    success = true;
                }
                catch (Exception ex)
                {
                    LogError(messageContext, ex, "Unexpected exception while deleting working directory. (path=<" + workingDir + ">)");

                    if (tryIndex < MAX_TRIES_DELETE_WORKING_DIR)
                    {
                        Thread.Sleep(RETRY_INTERVAL_DELETE_WORKING_DIRECTORY);
                    }
                }
                tryIndex++;
            }

            return success;
        }

        /// <summary>
        /// Called after an task te update is finished
        /// </summary>
        private void HandleTaskStateUpdated(ProcessDescriptor processIdentifier, ExecutionResult taskResult, MessageContext context, IProxyTaskResult taskUpdateResult)
        {
            // Handles each coordinator reply to a finished result. A reply of Ok or
            // InvalidProcessId, or a retry count past the limit, ends the transfer: the retry
            // entry and timer are removed and the task's record is closed. Any other reply stores
            // the result, counts the try and arms the one-shot retry timer.
            if (taskResult.State == TaskState.Finished)
            {
                string key = processIdentifier.Task.GlobalId;
                WorkerTaskUpdateItem taskInfoItem = null;
                lock (m_SyncRoot)
                {
                    m_TasksToUpdate.TryGetValue(key, out taskInfoItem);

                    // On the reply that brings a communication error at exactly the try limit,
                    // every step log in the stored result is replaced by one warning, so the last
                    // retry sends a smaller message.
                    if (taskUpdateResult.CommunicationError != CommunicationError.NoError && taskInfoItem != null && taskInfoItem.UpdateTries == MAX_TRIES_UPDATETASKRESULT)
                    {
                        LogWarning(context, "Failed to transfer task result due to communication problems -> retry to send the result without process log.");

                        Microsoft.UltraCam.Core.Managed.Status infoLogStatus = new Microsoft.UltraCam.Core.Managed.Status();
                        infoLogStatus.AddWarning("Process log information has been removed. The log exceeded the maximal allowed length.");

                        foreach (ExecutionStep step in taskInfoItem.TaskProcessResult.Steps)
                        {
                            step.Log = infoLogStatus;
                        }
                    }
                }

                if ((taskUpdateResult.Result.ResultValue == TaskUpdateResult.Ok) ||
                    (taskUpdateResult.Result.ResultValue == TaskUpdateResult.InvalidProcessId) ||
                    (taskInfoItem != null && taskInfoItem.UpdateTries > MAX_TRIES_UPDATETASKRESULT))
                {
                    lock (m_SyncRoot)
                    {
                        m_TasksToUpdate.Remove(key);
                    }

                    #region Cancel retry timer
                    // Same stop-and-wait as in Stop. This runs in the delegate's completion
                    // callback, not inside the timer callback, and the timer callback returns
                    // right after starting its delegate.
                    if (taskInfoItem != null && taskInfoItem.UpdateRetryTimer != null)
                    {
                        taskInfoItem.UpdateRetryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        using (AutoResetEvent retryTimerWaitHandle = new AutoResetEvent(false))
                        {
                            taskInfoItem.UpdateRetryTimer.Dispose(retryTimerWaitHandle);
                            retryTimerWaitHandle.WaitOne();
                        }
                    }
                    #endregion / Cancel retry timer

                    SetWorkerStateFinished(processIdentifier, context);
                }
                else
                {
                    // In-Progress semaphore, since no lock is around this section - otherwise having double-access to taskInfoItem
                    if (taskInfoItem == null)
                    {
                        taskInfoItem = new WorkerTaskUpdateItem(context, processIdentifier, taskResult);
                        lock (m_SyncRoot)
                        {
                            m_TasksToUpdate.Add(key, taskInfoItem);
                        }
                    }

                    // The first failure creates the entry and sets the counter to 1. Each later
                    // failed reply increments it before the next retry is armed.
                    taskInfoItem.UpdateTries++;

                    if (taskInfoItem.UpdateRetryTimer == null)
                    {
                        taskInfoItem.UpdateRetryTimer = new Timer(UpdateTaskStateTimerCallback, key, Timeout.Infinite, Timeout.Infinite);
                    }

                    {
                        Random r = new Random();
                        // Each retry is one-shot, with a new random delay between 30 s and 90 s,
                        // so the next attempt is armed only after a reply.
                        taskInfoItem.UpdateRetryTimer.Change(r.Next(RETRY_TMR_INTERVAL_MIN, RETRY_TMR_INTERVAL_MAX), Timeout.Infinite);
                    }
                }
            }
        }

        private void SetWorkerStateFinished(ProcessDescriptor processDescriptor, MessageContext context)
        {
            lock (m_SubServiceStatus)
            {
                // Marking the task Ended and unregistering it together in UpdateWorkerInformation
                // frees its slot in ProcessInfo; StateChanged is raised after the lock is
                // released.
                m_SubServiceStatus.NodeInfo.ProcessInfo.SetState(processDescriptor.Task.GlobalId, WorkerThreadState.Ended);
                UpdateWorkerInformation(processDescriptor, context);
            }
            StateChanged?.Invoke(this);
        }

        /// <summary>
        /// Update the status info of the respective work thread (Called within the SyncRoot synchronized scope)
        /// </summary>
        private void UpdateWorkerInformation(ProcessDescriptor processDescriptor, MessageContext context)
        {
            // Called from SetWorkerStateFinished while the status lock is held. Only a record
            // whose state reads Ended is unregistered; a missing record is left alone.
            string key = processDescriptor.Task.GlobalId;

            // remove process void of state info at this position
            WorkerThreadState state = WorkerThreadState.Initializing;
            if (m_SubServiceStatus.NodeInfo.ProcessInfo.GetState(ref state, key) && state == WorkerThreadState.Ended)
            {
                m_SubServiceStatus.NodeInfo.ProcessInfo.Unregister(key);
                LogVerbose(context, "Unregistering process thread.");
            }
        }

        /// <summary>
        /// Synchronized timer callback to updat task state
        /// </summary>
        /// <param name="state"></param>
        private void UpdateTaskStateTimerCallback(object state)
        {
            // serializing processes
            lock (m_SyncRoot)
            {
                // The timer state is the task's global id. If Stop or an earlier reply already
                // removed the entry, nothing is sent. Otherwise the stored result is sent again
                // asynchronously, so the lock is held only while the delegate starts.
                string processKey = state as string;

                WorkerTaskUpdateItem taskInfoItem = null;
                m_TasksToUpdate.TryGetValue(processKey, out taskInfoItem);
                if (taskInfoItem != null)
                {
                    // request remote task update in its on thread, so that this thread returns to driver immediately.
                    Func<IProxyTaskResult> update = () =>
                    {
                        LogVerbose(taskInfoItem.Context, "Transfer task result.");
                        return m_TaskUpdate.SetFinished(taskInfoItem.ProcessIdentifier, taskInfoItem.TaskProcessResult, taskInfoItem.Context);
                    };
                    update.BeginInvoke((IAsyncResult result) =>
                    {
                        Func<IProxyTaskResult> updater = result.AsyncState as Func<IProxyTaskResult>;
                        HandleTaskStateUpdated(taskInfoItem.ProcessIdentifier, taskInfoItem.TaskProcessResult, taskInfoItem.Context, updater.EndInvoke(result));
                    }, update);
                }
            }
        }

        /// <summary>
        /// Double-check task process ownership to ensure that the task is aborted if ownership is lost
        /// </summary>
        private IProxyTaskResult CheckTaskOwnerShip(WorkerThreadParameters parameters)
        {
            // Asks the coordinator up to ten times whether the task is still assigned here. It
            // stops at Ok or InvalidProcessId, or on cancellation, and sleeps 5 s after each other
            // reply except the tenth, which is at most 45 s of waiting.
            IProxyTaskResult isTaskActiveResult = null;
            int curCount = 0;
            int maxCount = 10;
            while (curCount < maxCount && !parameters.TaskParams.Cancelled && (isTaskActiveResult == null || (isTaskActiveResult.Result.ResultValue != TaskUpdateResult.Ok && isTaskActiveResult.Result.ResultValue != TaskUpdateResult.InvalidProcessId)))
            {
                curCount += 1;
                LogVerbose(parameters.Context, "Double check task process ownership (attempt=<{0}>).".Format(curCount));

                isTaskActiveResult = m_TaskUpdate.IsTaskStillAssigned(parameters.ProcessIdentifier, parameters.Context);

                if (isTaskActiveResult.Result.ResultValue != TaskUpdateResult.Ok && isTaskActiveResult.Result.ResultValue != TaskUpdateResult.InvalidProcessId && curCount < maxCount)
                {
                    Thread.Sleep(5000);
                }
            }

            // The ownership flag is set from the last reply's error state only when the task was
            // not cancelled. If it was cancelled before the first attempt, no call is made and the
            // result is null.
            if (!parameters.TaskParams.Cancelled)
                parameters.TaskOwnerShipLost = isTaskActiveResult.HasError;

            return isTaskActiveResult;
        }

        /// <summary>
        /// Check if task ownership exists
        /// </summary>
        private bool CheckTaskOwnerShip(ProcessDescriptor processDescriptor)
        {
            // A local check only: a task owns its work here as long as its worker is still in the
            // table.
            WorkerThreadContainer worker = null;
            lock (m_SyncRoot)
            {
                return m_WorkerThreads.TryGetValue(processDescriptor.Task.GlobalId, out worker);
            }
        }

        private void LogStartExecutionStep(MessageContext context, ExecutionStep step)
        {
            // Step starts are logged only at verbose level.
            LogVerbose(context, "Execution step '{0}' started.".Format(step.Description));
        }

        private void LogFinishExecutionStep(MessageContext context, ExecutionStep step, bool errorAsWarning=false)
        {
            string msg = string.Empty;
            TraceLevel loglevel = TraceLevel.Info;
            var logStatusItems = new List<StatusItem>();

            // The step's status items go into the message only at verbose trace level.
            if (Tracer.GetTraceLevel() == TraceLevel.Verbose)
            {
                step.Log.StatusList.ForEach(statusItem =>
                {
                    logStatusItems.Add(statusItem);
                });
            }
            string durationString = "n.a.";
            if (step.Duration.TotalSeconds > 0)
            {
                // A whole-second part of zero prints as 01. For example, 1 day 2 h 3 min 0.4 s
                // prints as 1.02:03:01, and a zero duration prints as n.a.
                int seconds = (step.Duration.Seconds > 0 ? step.Duration.Seconds : 1);
                durationString = string.Empty;
                if (step.Duration.Days > 0)
                    durationString += step.Duration.Days + ".";
                durationString += step.Duration.Hours.ToString().PadLeft(2, '0') + ":" + step.Duration.Minutes.ToString().PadLeft(2, '0') + ":" + seconds.ToString().PadLeft(2, '0');
            }
            // A skipped step logs as a warning, or as an error if it also has an error. A finished
            // step logs as info, or with an error as error, or as a warning when errorAsWarning is
            // set.
            if (step.Skipped)
            {
                msg = "Execution step '{0}' skipped.".Format(step.Description);
                loglevel = TraceLevel.Warning;
                if (step.HasError == true)
                {
                    // notify that skipped step ended with error status
                    loglevel = TraceLevel.Error;
                }
            }
            else
            {
                if (step.HasError == false)
                {
                    msg = "Execution step '{0}' finished successfully (duration=<{1}>).".Format(step.Description, durationString);
                }
                else
                {
                    msg = "Execution step '{0}' finished with an error (task_exit_code (framework/custom)=<{1}/{2}>, duration=<{3}>).".Format(step.Description, step.ExitCode, step.CustomExitCode, durationString);
                    if (errorAsWarning == false)
                        loglevel = TraceLevel.Error;
                    else
                        loglevel = TraceLevel.Warning;
                }
            }

            Tracer.Message(LogHelper.CreateTraceMessage(context, msg, logStatusItems, loglevel));
        }

        private void LogExceptionExecutionStep(MessageContext context, ExecutionStep step, Exception ex)
        {
            // Adds the step name and both exit codes to the exception log, so the failing step can
            // be found in the trace.
            string msg = "Execution step '{0}' caused an unexpected exception (task_exit_code (framework/custom)=<{1}/{2}>).".Format(step.Description, step.ExitCode, step.CustomExitCode);
            LogError(context, ex, msg);
        }

        private void LogWarning(MessageContext context, string message)
        {
            // These helpers put the MessageContext on each message, so every line of one request
            // or task carries the same context id.
            Tracer.Warning(LogHelper.CreateLogMessage(context, message));
        }

        private void LogInfo(MessageContext context, string message)
        {
            Tracer.Info(LogHelper.CreateLogMessage(context, message));
        }

        private void LogVerbose(MessageContext context, string message)
        {
            Tracer.Verbose(LogHelper.CreateLogMessage(context, message));
        }

        private void LogError(MessageContext context, string message)
        {
            Tracer.Error(LogHelper.CreateLogMessage(context, message));
        }

        private void LogError(MessageContext context, Exception ex, string message)
        {
            Tracer.Error(ex, LogHelper.CreateLogMessage(context, message));
        }
        #endregion / Private methods
    }
}
