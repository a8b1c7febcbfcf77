/*
 * Runs a processing node that works against a coordinator. Initialize collects version data for
 * the node and task plugin assemblies and stops early on a major/minor version conflict. It then
 * builds a keep-alive sub service and a worker sub service from UmfConfiguration, opens WCF hosts
 * for configuration and node reports, and starts the worker and then the keep-alive. Configuration
 * calls write the new value into UmfConfiguration first and then either push it into the running
 * worker or rebuild the worker. Stop halts both sub services, and Dispose also disposes the
 * keep-alive and aborts both hosts.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.ServiceModel;
using System.Collections.Generic;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core;
using Microsoft.UltraCam.UltraMap.Framework.Core.Assemblies;
using Microsoft.UltraCam.UltraMap.Framework.Core.BackEnd.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin;
using Microsoft.UltraCam.UltraMap.Framework.Node.NodeReport;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    /// <summary>
    /// Implements the basic node service which connects to a coordinator.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class UMNode : IWcfBackEndWorkerSvcConfiguration, ITraceLevelManager, IDisposable
    {
        /// <summary>
        /// Applied only as the OpenTimeout of the local named-pipe binding of the configuration
        /// host, so that binding allows 5 seconds to open.
        /// </summary>
        public static readonly int OPENING_TIMEOUT_SEC = 5;
        /// <summary>
        /// Source tag passed to most Tracer calls so that node-level log lines can be told apart.
        /// </summary>
        private static readonly object SENDER = "UMNODE";

        /// <summary>
        /// Hosts this very instance, which WCF allows only because the ServiceBehavior sets
        /// InstanceContextMode.Single; every configuration call therefore runs against the same
        /// fields.
        /// </summary>
        private ServiceHost m_ConfigServiceHost;
        /// <summary>
        /// Created from the NodeReport type, so WCF builds the report service instances itself
        /// rather than using this object.
        /// </summary>
        private ServiceHost m_NodeReportServiceHost;

        /// <summary>
        /// Built before the worker and handed to its constructor; rebuilding the worker keeps this
        /// same keep-alive instance.
        /// </summary>
        private KeepAliveService m_KeepAliveSubService;
        /// <summary>
        /// Replaced by a new instance whenever the cache directory, working directory or cache size
        /// changes.
        /// </summary>
        private WorkerSubService m_WorkerSubService;

        /// <summary>
        /// Set at the end of Dispose so that a second Dispose call returns at once.
        /// </summary>
        private bool m_Disposed;
        /// <summary>
        /// Context name given to every MessageContext created by the configuration calls.
        /// </summary>
        private const string CONFIGURATIONCONTEXT = "CONFIGURATION";

        #region constructors

        /// <summary>
        /// Only prepares the object; nothing is hosted or started until Initialize runs.
        /// </summary>
        public UMNode()
        {
            m_Disposed = false;
            // Lock object used by SetTraceLevel.
            SyncRoot = new object();
        }

        #endregion constructors

        #region properties

        /// <summary>
        /// Stays null until CollectVersionInformation stores the collector result. Both the version
        /// checks and the keep-alive setup read it.
        /// </summary>
        private AssemblyContextList InstalledAssemblies { get; set; }

        #endregion properties

        #region public methods

        /// <summary>
        /// Initializes the node service.
        /// </summary>
        /// <returns><c>false</c>, if one or more issues occur during initialization; otherwise <c>true</c>.</returns>
        public bool Initialize()
        {
            // The node environment is logged first so that it appears in the log even when the
            // version checks below fail.
            var nodeEnv = NodeLogHelper.GenerateNodeEnvironment();
            Tracer.Info(SENDER, nodeEnv);

            // On failure nothing has been created yet, so a later Stop or Dispose finds null sub
            // services and hosts and skips them.
            if (!CollectVersionInformation())
                return false;

            // Each catalog is checked by name; a catalog that the collected list does not contain
            // counts as passing.
            if (!CheckMajorMinorVersionIntegrity("Node Service"))
                return false;

            if (!CheckMajorMinorVersionIntegrity("Task Plugins"))
                return false;

            // Sub services must exist before the configuration host opens, because the
            // configuration calls use m_WorkerSubService without a null check.
            InitializeSubServices();
            // Errors while opening either host are logged inside these methods and swallowed, so
            // Initialize can still return true with a host that is not open.
            InitializeConfigurationServiceHost();
            InitializeNodeReportServiceHost();

            // The worker starts before the keep-alive; the worker was given the keep-alive
            // instance when it was built.
            m_WorkerSubService.Start();
            m_KeepAliveSubService.Start();

            return true;
        }

        /// <summary>
        /// Stops the node service. The whole WCF service configuration is closed, the communication to
        /// the coordinator is terminated, and the worker thread shuts down and hence will not check out
        /// more work from coordinator.
        /// </summary>
        /// <returns><c>true</c>, if stopping successfully; otherwise <c>false</c>.</returns>
        public bool Stop()
        {
            // Keep-alive is stopped before the worker. If its Stop throws, the worker is not
            // stopped and false is returned. The WCF hosts are left open here, and only Dispose
            // aborts them.
            try
            {
                if (m_KeepAliveSubService != null)
                { 
                    Tracer.Info("Stop Keep-Alive sub service.");                    
                    m_KeepAliveSubService.Stop();
                    Tracer.Info("Keep-Alive sub service successfully stopped.");                    
                }

                if (m_WorkerSubService != null)
                {
                    Tracer.Info("Stop Worker sub service.");
                    m_WorkerSubService.Stop();
                    Tracer.Info("Worker sub service successfully stopped.");
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Unexpected exception while stopping node service.");
                return false;
            }

            return true;
        }
        #endregion public methods

        #region IDisposable methods
        public void Dispose()
        {
            // Runs the managed cleanup and tells the GC that no finalization pass is needed for
            // this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (m_Disposed)
                return;

            if (disposing)
            {
                try 
                {
                    // Stop already catches its own exceptions and returns false. The empty catch
                    // here covers anything else, so that the finally block still disposes the
                    // keep-alive.
                    Stop(); 
                }
                catch (Exception)
                {
                }
                finally
                {
                    m_KeepAliveSubService?.Dispose();
                }
            }

            // Abort ends both hosts at once without waiting for calls in progress. The
            // null-conditional covers a node whose Initialize stopped before creating the hosts.
            m_ConfigServiceHost?.Abort();
            m_NodeReportServiceHost?.Abort();

            // Set only after both hosts are aborted.
            m_Disposed = true;
        }
        #endregion IDisposable methods

        #region IWcfBackEndConfigurationService methods

        /// <summary>
        /// Only writes a log line, so a caller learns that the call got through when it returns
        /// without a fault.
        /// </summary>
        public void TestCommunication()
        {
            Tracer.Info(SENDER, LogHelper.CreateInMessageInfo("TEST_COMMUNICATION", "Communication test"));
        }

        /// <summary>
        /// Any exception from Tracer propagates to the WCF caller as a fault, because this method
        /// has no try block; otherwise it always returns true.
        /// </summary>
        public bool SetTraceLevel(TraceLevel traceLevel)
        {
            // The message id is only the millisecond part of the current time, from 0 to 999; for
            // example a call at 10:15:02.437 gets "437", and two calls can share one id.
            var msgContext = new MessageContext(CONFIGURATIONCONTEXT,
                                                DateTime.Now.Millisecond.ToString());
            // The lock serializes trace-level changes with any other code that locks SyncRoot; WCF
            // calls on this instance are already serialized by ConcurrencyMode.Single.
            lock (SyncRoot)
            {
                Tracer.Info(SENDER, LogHelper.CreateInMessageInfo(msgContext,
                                                                   $"Change trace level. (trace_level=<{traceLevel.ToString()}>)"));
                ((ITraceLevelManager)this).SetTraceLevel(traceLevel);
                Tracer.Info(SENDER, LogHelper.CreateLogMessage(msgContext,
                                                                "Trace level changed successfully."));
            }

            return true;
        }

        /// <summary>
        /// Writes the new mode into UmfConfiguration and only sets the worker's subscription flag;
        /// the worker is not restarted.
        /// </summary>
        public bool SetSubscriptionMode(SubscriptionMode newSubscriptionMode)
        {
            var msgContext = new MessageContext(CONFIGURATIONCONTEXT,
                                                DateTime.Now.Millisecond.ToString());
            try
            {
                Tracer.Info(SENDER, LogHelper.CreateInMessageInfo(msgContext,
                                                                   $"Change subscription mode. (subscription_mode=<{newSubscriptionMode.ToString()}>)"));

                // The worker is touched only when the mode actually changes, so repeating the
                // current mode just logs.
                var currentSubscriptionMode = UmfConfiguration.SubscriptionMode;

                if (newSubscriptionMode != currentSubscriptionMode)
                {
                    // Configuration is written before the worker flag, so if setting the flag
                    // throws, false is returned with the new mode already stored.
                    UmfConfiguration.SubscriptionMode = newSubscriptionMode;

                    // Only SubscriptionMode.Always subscribes the worker; every other mode
                    // unsubscribes it.
                    if (newSubscriptionMode == SubscriptionMode.Always)
                        m_WorkerSubService.IsSubscribed = true;
                    else
                        m_WorkerSubService.IsSubscribed = false;
                }

                Tracer.Info(SENDER, LogHelper.CreateLogMessage(msgContext,
                                                                "Subscription mode changed successfully."));
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(msgContext,
                                                                "Unexpected exception while changing subscription mode."));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each of the four values is compared with the stored setting on its own, and only changed
        /// ones are written and pushed into the running worker without a restart. For example, with
        /// stored CPU slots 4 and GPU slots 1, a call passing 6 and 1 and the same flags updates
        /// only the CPU slot count to 6. Slot counts are not range-checked here.
        /// </summary>
        public bool SetProcessUtilization(bool riTaskProcessingEnabled, bool gpuProcessingEnabled, int maxCpuProcessSlots, int maxGpuProcessSlots)
        {
            var msgContext = new MessageContext(CONFIGURATIONCONTEXT,
                                                DateTime.Now.Millisecond.ToString());
            try
            {
                Tracer.Info(SENDER, LogHelper.CreateInMessageInfo(msgContext,
                                                                   $"Change process utilization number of available process slots. (RI_enabled=<{riTaskProcessingEnabled.ToString()}> GPU_enabled=<{gpuProcessingEnabled.ToString()}> CPU=<{maxCpuProcessSlots}> GPU=<{maxGpuProcessSlots}>)"));

                // The bool variable is reused for the GPU flag, and a separate int variable
                // handles the slot counts.
                var existingValue = UmfConfiguration.UmfSettings.WorkerSettings.RiTaskProcessingEnabled;
                if (riTaskProcessingEnabled != existingValue)
                {
                    UmfConfiguration.UmfSettings.WorkerSettings.RiTaskProcessingEnabled = riTaskProcessingEnabled;
                    m_WorkerSubService.RiTaskProcessingEnabled = riTaskProcessingEnabled;
                }
                existingValue = UmfConfiguration.UmfSettings.WorkerSettings.GpuProcessingEnabled;
                if (gpuProcessingEnabled != existingValue)
                {
                    UmfConfiguration.UmfSettings.WorkerSettings.GpuProcessingEnabled = gpuProcessingEnabled;
                    m_WorkerSubService.GpuProcessingEnabled = gpuProcessingEnabled;
                }

                // Utilizable is the slot count the worker may use; the worker gets the same number
                // through MaxNumberOfCpuProcessSlots.
                var existingValueInt = UmfConfiguration.UmfSettings.WorkerSettings.CpuProcessSlotConfig.Utilizable;
                if (maxCpuProcessSlots != existingValueInt)
                {
                    UmfConfiguration.UmfSettings.WorkerSettings.CpuProcessSlotConfig.Utilizable = maxCpuProcessSlots;
                    m_WorkerSubService.MaxNumberOfCpuProcessSlots = maxCpuProcessSlots;
                }
                existingValueInt = UmfConfiguration.UmfSettings.WorkerSettings.GpuProcessSlotConfig.Utilizable;
                if (maxGpuProcessSlots != existingValueInt)
                {
                    UmfConfiguration.UmfSettings.WorkerSettings.GpuProcessSlotConfig.Utilizable = maxGpuProcessSlots;
                    m_WorkerSubService.MaxNumberOfGpuProcessSlots = maxGpuProcessSlots;
                }

                Tracer.Info(SENDER, LogHelper.CreateLogMessage(msgContext,
                                                                $"Maximum number of worker threads changed successfully."));
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(msgContext,
                                                                $"Unexpected exception while changing  maximum number of worker threads."));
                return false;
            }

            return true;
        }

        /// <summary>
        /// A changed directory makes the worker rebuild, because the worker takes this path only in
        /// its constructor.
        /// </summary>
        public bool SetResourceCacheDirectory(string resourceCacheDirectory)
        {
            var msgContext = new MessageContext(CONFIGURATIONCONTEXT,
                                                DateTime.Now.Millisecond.ToString());
            try
            {
                Tracer.Info(SENDER, LogHelper.CreateInMessageInfo(msgContext,
                                                                   $"Change resource cache directory. (path=<{resourceCacheDirectory}>)"));

                var existingValue = UmfConfiguration.UmfSettings.WorkerSettings.ResourceCacheDirectory;
                // string.Compare treats two nulls as equal and null as smaller than any string. A
                // null path against a non-null stored one reaches string.Copy, which throws
                // ArgumentNullException, so the call returns false with the setting unchanged.
                if (string.Compare(resourceCacheDirectory, existingValue) != 0)
                {
                    // The setting is written before the rebuild because InitializeWorkerSubService
                    // reads every worker value from UmfConfiguration.
                    UmfConfiguration.UmfSettings.WorkerSettings.ResourceCacheDirectory = string.Copy(resourceCacheDirectory);

                    // The old worker is stopped before a new one is built on the same keep-alive
                    // and started. An exception after Stop returns false and leaves the worker not
                    // running.
                    m_WorkerSubService.Stop();
                    InitializeWorkerSubService();
                    m_WorkerSubService.Start();
                }

                Tracer.Info(SENDER, LogHelper.CreateLogMessage(msgContext,
                                                                "Resource cache directory changed successfully."));
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(msgContext,
                                                                "Unexpected exception while changing resource cache directory."));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Follows the same compare, store and rebuild steps as SetResourceCacheDirectory,
        /// including the null handling of string.Compare and string.Copy.
        /// </summary>
        public bool SetWorkingDirectory(string workingDirectory)
        {
            var msgContext = new MessageContext(CONFIGURATIONCONTEXT,
                                                DateTime.Now.Millisecond.ToString());
            try
            {
                Tracer.Info(SENDER, LogHelper.CreateInMessageInfo(msgContext,
                                                                   $"Change working directory. (path=<{workingDirectory}>)"));

                var existingValue = UmfConfiguration.UmfSettings.WorkerSettings.WorkingDirectory;
                if (string.Compare(workingDirectory, existingValue) != 0)
                {
                    // Stored before the rebuild so that the new worker reads the new path.
                    UmfConfiguration.UmfSettings.WorkerSettings.WorkingDirectory = string.Copy(workingDirectory);

                    m_WorkerSubService.Stop();
                    InitializeWorkerSubService();
                    m_WorkerSubService.Start();
                }

                Tracer.Info(SENDER, LogHelper.CreateLogMessage(msgContext,
                                                                "Working directory changed successfully."));
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(msgContext,
                                                                "Unexpected exception while changing working directory."));
                return false;
            }

            return true;
        }

        /// <summary>
        /// The size is stored in MaxCacheSizeInGB and, as with the directories, a change rebuilds
        /// the worker so that it gets the new limit.
        /// </summary>
        public bool SetMaxResourceCacheSize(int resourceCacheSize)
        {
            var msgContext = new MessageContext(CONFIGURATIONCONTEXT,
                                                DateTime.Now.Millisecond.ToString());
            try
            {
                Tracer.Info(SENDER, LogHelper.CreateInMessageInfo(msgContext,
                                                                   $"Change maximum resource cache size. (size=<{resourceCacheSize}>)"));

                var existingValue = UmfConfiguration.UmfSettings.WorkerSettings.MaxCacheSizeInGB;
                // Plain int comparison; no bound is checked, so zero or a negative value is stored
                // and passed to the new worker as given.
                if (resourceCacheSize != existingValue)
                {
                    UmfConfiguration.UmfSettings.WorkerSettings.MaxCacheSizeInGB = resourceCacheSize;

                    // Stop, rebuild and Start run in this order so that two workers never run at
                    // once.
                    m_WorkerSubService.Stop();
                    InitializeWorkerSubService();
                    m_WorkerSubService.Start();
                }

                Tracer.Info(SENDER, LogHelper.CreateInMessageInfo(msgContext,
                                                                "Maximum resource cache size changed successfully."));
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, LogHelper.CreateLogMessage(msgContext,
                                                                "Unexpected exception while changing maximum resource cache size."));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read straight from UmfConfiguration; no sub service is consulted.
        /// </summary>
        public OperationMode GetOperationMode()
        {
            return UmfConfiguration.OperationMode;
        }

        public SubscriptionMode GetSubscriptionMode()
        {
            return UmfConfiguration.SubscriptionMode;
        }

        /// <summary>
        /// Combines the keep-alive's registration and communication state with the worker's busy
        /// flag into one snapshot. It needs Initialize to have created both sub services.
        /// </summary>
        public WorkerWinSvcInfo GetWorkerInfo()
        {
            var workerInfo = new WorkerWinSvcInfo();
            {
                workerInfo.NodeRegistrationInfo = m_KeepAliveSubService.RegistrationInfo;
                workerInfo.CommState = m_KeepAliveSubService.CommState;
                workerInfo.IsWorking = m_WorkerSubService.IsWorking;

            }

            return workerInfo;
        }

        /// <summary>
        /// Hands back whatever UmfConfiguration.UmfSettings holds, the same object the setters
        /// above write into.
        /// </summary>
        public UmfSettings GetUmfSettings()
        {
            return UmfConfiguration.UmfSettings;
        }
        #endregion IWcfBackEndConfigurationService methods

        #region ITraceLevelManager methods

        /// <summary>
        /// Explicit implementation that forwards to Tracer; the public SetTraceLevel adds logging
        /// and the lock around this call.
        /// </summary>
        void ITraceLevelManager.SetTraceLevel(TraceLevel traceLevel)
        {
            Tracer.SetTraceLevel(traceLevel);
        }

        /// <summary>
        /// Reports Tracer's current level.
        /// </summary>
        TraceLevel ITraceLevelManager.GetTraceLevel()
        {
            return Tracer.GetTraceLevel();
        }

        #endregion ITraceLevelManager methods

        #region private methods
        private object SyncRoot { get; set; }
        /// <summary>
        /// Looks up the named catalog and checks every entry instead of stopping at the first
        /// conflict, so each bad assembly gets its own error line. Revision differences are
        /// allowed. For example, a catalog of three assemblies with one major/minor mismatch logs
        /// one error and returns false. It requires InstalledAssemblies to be set first.
        /// </summary>
        private bool CheckMajorMinorVersionIntegrity(string context)
        { 
            var assemblyCatalog = InstalledAssemblies.GetCatalog(context);
            if (assemblyCatalog == null)
                return true;

            var containsIssues = false;
            foreach (var assemblyInfo in assemblyCatalog)
            {
                if (AssemblyHelper.HasMajorMinorVersionConflict(assemblyInfo, allowRevisionDifferences: true))
                {
                    containsIssues = true;
                    Tracer.Error(SENDER, $"Version problem with one or more assembly dependencies. (catalog_name=<{assemblyInfo.FullName}>)");
                }
            }

            return (!containsIssues);
        }

        /// <summary>
        /// Collects dependencies for both the node and the task plugin loaders in one pass. The
        /// result list is stored even when the status is bad. On failure every status message is
        /// joined with no separator into one error line, and the status decides the return value.
        /// </summary>
        private bool CollectVersionInformation()
        {
            var loaderArgs = new List<IAssemblyLoaderArgs>();
            loaderArgs.Add(NodeAssemblyLoaderArgs.GetLoaderArgs());
            loaderArgs.Add(TaskAssemblyLoaderArgs.GetLoaderArgs());

            AssemblyContextList installedAssemblies;
            var status = AssemblyDependencyCollector.CollectDependencies(out installedAssemblies, loaderArgs);

            this.InstalledAssemblies = installedAssemblies;

            if (!status.IsOk())
            {
                var detailMessage = string.Empty;
                foreach (var statusItem in status.StatusList)
                {
                    detailMessage += statusItem.Message;
                }

                Tracer.Error(SENDER, $"Cannot collect assembly information. Details: {detailMessage}");
            }            

            return status.IsOk();
        }

        /// <summary>
        /// Order matters: the worker constructor takes m_KeepAliveSubService, so the keep-alive
        /// must exist first. At start-up true is passed as the restart flag.
        /// </summary>
        private void InitializeSubServices()
        {
            InitializeKeepAliveSubService(true);
            InitializeWorkerSubService();
        }

        /// <summary>
        /// Every argument is read from UmfConfiguration at this moment, which lets the setters
        /// change a value and then rebuild to apply it.
        /// </summary>
        private void InitializeWorkerSubService()
        {
            m_WorkerSubService = new WorkerSubService(UmfConfiguration.Coordinator.Host,
                                                       UmfConfiguration.Coordinator.Port,
                                                       UmfConfiguration.NodeSvcPortNumber,
                                                       UmfConfiguration.UmfSettings.WorkerSettings.RiTaskProcessingEnabled,
                                                       UmfConfiguration.UmfSettings.WorkerSettings.GpuProcessingEnabled,
                                                       UmfConfiguration.UmfSettings.WorkerSettings.CpuProcessSlotConfig.Utilizable,
                                                       UmfConfiguration.UmfSettings.WorkerSettings.GpuProcessSlotConfig.Utilizable,
                                                       UmfConfiguration.UmfSettings.WorkerSettings.ResourceCacheDirectory,
                                                       UmfConfiguration.UmfSettings.WorkerSettings.WorkingDirectory,
                                                       UmfConfiguration.UmfSettings.WorkerSettings.MaxCacheSizeInGB,
                                                       m_KeepAliveSubService);
            // The worker is initialized here but started only by the caller.
            m_WorkerSubService.Initialize();
            // The subscription flag is set after Initialize, from UmfConfiguration.Subscribed.
            m_WorkerSubService.IsSubscribed = UmfConfiguration.Subscribed;
        }

        /// <summary>
        /// The keep-alive gets the coordinator address, the node port, the online flag, the restart
        /// flag and this node itself.
        /// </summary>
        private void InitializeKeepAliveSubService(bool allServicesRestarted)
        {            
            m_KeepAliveSubService = new KeepAliveService(UmfConfiguration.Coordinator.Host,
                                                          UmfConfiguration.Coordinator.Port,
                                                          UmfConfiguration.NodeSvcPortNumber,
                                                          UmfConfiguration.Online,
                                                          allServicesRestarted,
                                                          this);
            // Requires CollectVersionInformation to have filled InstalledAssemblies; the converted
            // version list is given to the keep-alive.
            m_KeepAliveSubService.InstalledAssemblies = InstalledAssemblies.ToAssemblyVersionInfo();            
        }

        /// <summary>
        /// Exposes this instance through a local named-pipe endpoint at a fixed address for the
        /// worker configuration contract, and through TCP and named-pipe endpoints for the general
        /// configuration contract. Both of those use addresses built from the machine's host name
        /// and the node port.
        /// </summary>
        private void InitializeConfigurationServiceHost()
        {
            m_ConfigServiceHost = new ServiceHost(this);

            try
            {
                // local enpoint for config service
                var localPipeBinding = new NetNamedPipeBinding();
                // This timeout applies only to the local pipe binding; the other two bindings come
                // from ConfigBackEndSvcConfiguration.
                localPipeBinding.OpenTimeout = TimeSpan.FromSeconds(OPENING_TIMEOUT_SEC);

                m_ConfigServiceHost.AddServiceEndpoint(typeof(IWcfBackEndWorkerSvcConfiguration),
                                                        localPipeBinding,
                                                        "net.pipe://localhost/IWcfBackEndWorkerSvcConfiguration");

                // external enpoint for config service
                m_ConfigServiceHost.AddServiceEndpoint(typeof(IWcfBackEndSvcConfiguration),
                                ConfigBackEndSvcConfiguration<NetTcpBinding>.GetBinding(),
                                ConfigBackEndSvcConfiguration<NetTcpBinding>.
                                GetEndpointAddress(new Core.Data.HostInfo(Dns.GetHostName(),
                                                                            UmfConfiguration.NodeSvcPortNumber)).Uri);

                m_ConfigServiceHost.AddServiceEndpoint(typeof(IWcfBackEndSvcConfiguration),
                                ConfigBackEndSvcConfiguration<NetNamedPipeBinding>.GetBinding(),
                                ConfigBackEndSvcConfiguration<NetNamedPipeBinding>.
                                GetEndpointAddress(new Core.Data.HostInfo(Dns.GetHostName(),
                                                                            UmfConfiguration.NodeSvcPortNumber)).Uri);
                
                // If adding an endpoint or opening fails, the error is logged and the host remains
                // created but not open; Dispose still aborts it.
                m_ConfigServiceHost.Open();
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, "Unexpected exception while initializing the ConfigurationServiceHost.");
            }
        }

        /// <summary>
        /// Publishes the NodeReport service over TCP and named pipes, at addresses derived from the
        /// host name and the same node port as the configuration service.
        /// </summary>
        private void InitializeNodeReportServiceHost()
        {
            m_NodeReportServiceHost = new ServiceHost(typeof(NodeReport.NodeReport));

            try
            {
                m_NodeReportServiceHost.AddServiceEndpoint(typeof(IWcfBackEndReport),
                                ConfigNodeBackEndReport<NetTcpBinding>.GetBinding(),
                                ConfigNodeBackEndReport<NetTcpBinding>.
                                GetEndpointAddress(new Core.Data.HostInfo(Dns.GetHostName(),
                                                                            UmfConfiguration.NodeSvcPortNumber)).Uri);

                m_NodeReportServiceHost.AddServiceEndpoint(typeof(IWcfBackEndReport),
                                ConfigNodeBackEndReport<NetNamedPipeBinding>.GetBinding(),
                                ConfigNodeBackEndReport<NetNamedPipeBinding>.
                                GetEndpointAddress(new Core.Data.HostInfo(Dns.GetHostName(),
                                                                            UmfConfiguration.NodeSvcPortNumber)).Uri);

                // Open failures are logged below and not rethrown, so Initialize goes on to start
                // the sub services.
                m_NodeReportServiceHost.Open();
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, "Unexpected exception while initializing the NodeReportServiceHost.");
            }

        }
        #endregion private methods

    }
}
