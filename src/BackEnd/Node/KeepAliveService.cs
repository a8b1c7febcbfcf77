/*
 * Registers this machine as a node with a coordinator and keeps its NodeInfo current there through
 * a background loop. Start creates the proxy (TCP when online, named pipe otherwise) and launches
 * NodeUpdateLoop. Each pass of the loop waits for a wake-up or the keep-alive timeout, snapshots
 * NodeInfo, calls Register or UpdateNodeState, and forwards the reply to every registered sub
 * service. When a sub service changes state, the properties it controls are copied into NodeInfo
 * by reflection; if a value changed while communication is open, the loop wakes early. Stop ends
 * the loop, unregisters the node and disposes the proxy.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.Core.Managed.SystemInformation;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using CommunicationState = Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data.CommunicationState;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    internal class KeepAliveService : IKeepAliveService, IDisposable
    {
        #region Constants

        //keep alive messages are usually send every 2.5 minutes if no other node update is triggered 
        private static readonly int STD_KEEPALIVE_INTERVAL = 150000;

        //registration attempts are made every 30 seconds when failing. e.g. right after startup we may try to retry registration
        //if coordinator is still not up yet.
        private static readonly int REG_RETRY_INTERVAL = 30000;

        //changes are batched at most every second. This interval provided minimum delay between state changes.
        private static readonly TimeSpan MIN_STATE_CHANGE_INTERVAL = new TimeSpan(0, 0, 1);

        /// <summary>
        /// Passed as the log source to the Tracer calls in this class.
        /// </summary>
        private static readonly object SENDER = "KEEPALIVESERVICE";

        #endregion Constants

        #region Fields

        #region Synchronization

        /// <summary>
        /// Guards m_NodeInfo, m_SubServices, the registration flags and m_CommState. Where both
        /// locks are nested (Start, Stop), this one is taken first; the update loop takes the two
        /// locks one at a time and never nests them.
        /// </summary>
        private object m_SyncRoot;
        /// <summary>
        /// Serializes every call on m_NodeManager as well as its creation and disposal.
        /// </summary>
        private object m_CommSyncRoot;

        #endregion Synchronization

        //communication state
        private CommunicationState m_CommState;

        //registration
        private String m_CoordinatorHostName;
        private Int32 m_CoordinatorSvcPortNumber;
        /// <summary>
        /// Chooses the binding in Start: true uses NetTcpBinding, false uses NetNamedPipeBinding,
        /// both to the same host and port.
        /// </summary>
        private Boolean m_Online;

        //admin:
        private Boolean m_UpdateNodeState;

        //sub services
        private Dictionary<Int32, ISubService> m_SubServices;
        /// <summary>
        /// Ids start at 1 and only grow, so an id freed by UnregisterSubService is never handed out
        /// again.
        /// </summary>
        private Int32 m_NextFreeServiceId = 1;

        //helper
        private SystemInformationController m_SystemInfoController;

        //node info
        private NodeInfo m_NodeInfo;

        //proxy providing access to coordinator's node service
        private IProxyNodeSvcManager m_NodeManager;

        private Boolean m_Disposed;

        /// <summary>
        /// When true, the next loop pass calls Register instead of UpdateNodeState. Start sets it,
        /// and so do a failed registration and a NOT_REGISTERED update reply.
        /// </summary>
        private Boolean m_RegistrationRequired;
        private Thread m_NodeUpdateThread;
        /// <summary>
        /// Auto-reset wake-up for the loop. Start creates it signaled, so the first pass does not
        /// wait out the full keep-alive timeout.
        /// </summary>
        private AutoResetEvent m_NodeUpdateRequired;
        /// <summary>
        /// Set by Stop, by Dispose, and by the loop itself on a REJECTED registration; each loop
        /// pass checks it before and after waiting.
        /// </summary>
        private Boolean m_CancelNodeUpdateLoop;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Only gathers local node information here; the coordinator is not contacted until Start.
        /// </summary>
        public KeepAliveService(string coordinatorHostname, int coordinatorSvcPortNumber, int nodeSvcPortNumber, bool online, bool allServicesRestarted,
            ITraceLevelManager traceLevelManager)
        {
            m_Disposed = false;
            m_CoordinatorSvcPortNumber = coordinatorSvcPortNumber;
            m_CoordinatorHostName = coordinatorHostname;
            m_Online = online;
            m_SystemInfoController = new SystemInformationController();
            m_SubServices = new Dictionary<int, ISubService>();
            m_CommState = CommunicationState.Closed;
            RegistrationInfo = new RegistrationInfo();
            m_SyncRoot = new object();
            m_CommSyncRoot = new object();

            //node info:
            //retrieve node credentials under which worker runs
            Credentials credentials = null;

            // If the credential lookup fails, the error is logged, HostedBy stays null and
            // construction continues.
            try
            { CredentialController.ConvertWindowsIdentity(ref credentials, WindowsIdentity.GetCurrent()); }
            catch (Exception e)
            {
                //credentials are a nice thing to have, but not necessary so we don't stop the node service
                Tracer.Error(SENDER, e, "Failed to initialize credential information and report it to the coordinator.");
            }

            m_NodeInfo = new NodeInfo(System.Net.Dns.GetHostName());
            m_NodeInfo.HostedBy = credentials;

            m_NodeInfo.NodeConfig.NodeSvcPortNumber = nodeSvcPortNumber;
            m_NodeInfo.WorkerStopped = true;
            // Carries allServicesRestarted to the coordinator inside the NodeInfo snapshots sent
            // by the loop.
            m_NodeInfo.NodeRestarted = allServicesRestarted;

            TraceLevelManager = traceLevelManager;

            // Fills in working-directory and resource-cache space information, so NodeInfo is
            // complete before the first snapshot.
            UpdateDirectoryInformation(m_NodeInfo);
        }

        #endregion Constructors

        #region Methods

        #region Disposal

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the loop the same way Stop does and disposes the proxy, but does not unregister
        /// the node from the coordinator.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            if (m_Disposed)
                return;

            if (disposing && m_NodeUpdateThread != null)
            {
                //stop update loop
                m_CancelNodeUpdateLoop = true;
                m_NodeUpdateRequired.Set();
                // Waits up to 60 seconds for the loop to exit before aborting the thread.
                if ( !m_NodeUpdateThread.Join(60000))
                {
                    m_NodeUpdateThread.Abort();
                }

                // The event is disposed only after the thread has ended or been aborted, because
                // the loop waits on it and sets it.
                m_NodeUpdateRequired.Dispose();

                //close the coordinator channel when not stopped before
                lock (m_CommSyncRoot)
                {
                    m_NodeManager?.Dispose();
                    m_NodeManager = null;
                }
            }

            // Set even when disposing is false, so any later call returns at once.
            m_Disposed = true;
        }

        #endregion Disposal

        #region Public methods

        /// <summary>
        /// Returns the key that UnregisterSubService expects. The sub service's StateChanged feeds
        /// HandleSubserviceStateChanged, and its HandleNodeUpdateResult receives every reply the
        /// loop gets.
        /// </summary>
        public int RegisterSubService(ISubService subService)
        {
            int internalId;
            lock (m_SyncRoot)
            {
                internalId = m_NextFreeServiceId++;
                m_SubServices.Add(internalId, subService);
                // HandleSubserviceStateChanged runs on whichever thread raises StateChanged and
                // takes m_SyncRoot there.
                subService.StateChanged += HandleSubserviceStateChanged;

                //enqueue sub service updates
                this.UpdateNodeStateResultAvailable += subService.HandleNodeUpdateResult;

            }

            return internalId;
        }

        public void UnregisterSubService(int serviceId)
        {
            lock (m_SyncRoot)
            {
                if (m_SubServices.ContainsKey(serviceId))
                {
                    ISubService subService = m_SubServices[serviceId];
                    subService.StateChanged -= HandleSubserviceStateChanged;
                    //enqueue sub service updates
                    this.UpdateNodeStateResultAvailable -= subService.HandleNodeUpdateResult;
                    // One last sync runs before removal, so the final values of the properties
                    // this sub service controls stay in NodeInfo.
                    SynchronizeNodeStatus(subService.UpdateStatus());
                    m_SubServices.Remove(serviceId);
                }
                else
                {
                    // An unknown id is only logged; no exception reaches the caller.
                    Tracer.Error(SENDER, "Failed to unregister sub service. (id=<" + serviceId + ">)");
                }
            }
        }

        #endregion Public methods

        #region Start/Stop

        public void Start()
        {
            lock (m_SyncRoot)
            {
                // The proxy is created only when none exists; Stop and Dispose set it back to
                // null.
                if (m_NodeManager == null)
                {
                    lock (m_CommSyncRoot)
                    {
                        if (m_Online)
                            m_NodeManager = ProxyFactory<IProxyNodeSvcManager>.CreateProxy<NetTcpBinding>(new HostInfo(m_CoordinatorHostName, m_CoordinatorSvcPortNumber));
                        else
                            m_NodeManager = ProxyFactory<IProxyNodeSvcManager>.CreateProxy<NetNamedPipeBinding>(new HostInfo(m_CoordinatorHostName, m_CoordinatorSvcPortNumber));
                    }
                }

                //refresh node status
                if (SynchronizeNodeStatus())
                {
                    // Directory information is refreshed here only if some sub-service property
                    // changed; the loop refreshes it again before every send.
                    UpdateDirectoryInformation(m_NodeInfo);
                }

                Tracer.Info(SENDER, LogHelper.CreateOutMessageInfo(new MessageContext("NODE_REGISTER"), "Register node on coordinator."));
                
                // Makes the first pass of the new loop register the node rather than send a plain
                // update.
                m_RegistrationRequired = true;
                m_CancelNodeUpdateLoop = false;
                // An event left over from an earlier run is disposed before a new signaled one
                // replaces it.
                m_NodeUpdateRequired?.Dispose();
                m_NodeUpdateRequired = new AutoResetEvent(true);
                // Each Start launches a new thread; the loop keeps running until the cancel flag
                // is seen.
                m_NodeUpdateThread = new System.Threading.Thread(NodeUpdateLoop);
                m_NodeUpdateThread.Start();
            }
        }

        public void Stop()
        {
            lock (m_SyncRoot)
            {
                if (m_NodeManager != null)
                {
                    //stop update loop
                    m_CancelNodeUpdateLoop = true;
                    // Wakes the loop so it sees the cancel flag without waiting up to 150 s for
                    // the timeout.
                    m_NodeUpdateRequired.Set();

                    //the update thread takes the lock after its coordinator call: release it while waiting for the thread
                    Boolean stopped;
                    // Monitor.Enter in the finally block takes the lock back even if Join throws,
                    // so the exit made by the enclosing lock statement stays balanced.
                    Monitor.Exit(m_SyncRoot);
                    try { stopped = m_NodeUpdateThread.Join(60000); }
                    finally { Monitor.Enter(m_SyncRoot); }
                    if (!stopped)
                    {
                        m_NodeUpdateThread.Abort();
                    }

                    // From here on, SynchronizeNodeStatus no longer sets the update event.
                    m_UpdateNodeState = false;

                    //unregister:
                    if (m_NodeInfo.Registered)
                    {
                        MessageContext msgContext = new MessageContext("NODE_UNREGISTER");
                        Tracer.Info(SENDER, LogHelper.CreateOutMessageInfo(msgContext, "Unregister node from coordinator."));

                        //unregister order
                        MessageContext stopOrderMsgContext = new MessageContext("STOP_NODE");
                        IProxyNodeSvcManagerResult result = null;
                        lock (m_CommSyncRoot)
                        {
                            result =
                                m_NodeManager.Unregister(new OrderRequest<String>(stopOrderMsgContext, m_NodeInfo.Name));
                        }

                        // NOT_REGISTERED counts as success because the coordinator already has no
                        // record of the node; any other error leaves Registered true and is
                        // logged.
                        if (!result.HasError || result.Result.ResultValue == NodeSvcManagerResult.NOT_REGISTERED)
                        { 
                            m_NodeInfo.Registered = false;
                        }
                        else
                        {
                            Tracer.Error(SENDER, LogHelper.CreateLogMessage(msgContext, "Failed to unregister from coordinator (result=<" + result + ">)."));
                        }
                    }

                    lock (m_CommSyncRoot)
                    {
                        // The proxy is disposed even when unregistration failed, so the next Start
                        // builds a fresh one.
                        m_NodeManager.Dispose();
                        m_NodeManager = null;
                    }
                }
            }
        }

        #endregion Start/Stop

        #region Node state update

        /// <summary>
        /// Runs on its own thread until cancelled. Each pass waits, enforces the one-second
        /// spacing, snapshots NodeInfo and sends Register or UpdateNodeState. It then updates the
        /// registration and communication state from the reply and raises
        /// UpdateNodeStateResultAvailable with the reply and whether the pass was triggered.
        /// </summary>
        private void NodeUpdateLoop()
        {
            int updateInterval = STD_KEEPALIVE_INTERVAL;
            while (!m_CancelNodeUpdateLoop)
            {
                Tracer.Verbose($"Waiting for node update trigger (timeout={updateInterval}ms)");
                DateTime nextUpdate = DateTime.Now;
                // WaitOne returns true when signaled and false on timeout; a successful wait
                // clears the auto-reset event.
                Boolean triggered = m_NodeUpdateRequired.WaitOne(updateInterval);
                // Reset to the 150 s default on every pass; only the reply handling below can
                // shorten the next wait to 30 s.
                updateInterval = STD_KEEPALIVE_INTERVAL;
                TimeSpan nextUpdateDelay = DateTime.Now - nextUpdate;
                Tracer.Verbose($"Update trigger received");

                //enforce minimum delay between updates. in order to regulate server load/network traffic
                //when protocol changes in short intervals
                TimeSpan minNextUpdateDelay = MIN_STATE_CHANGE_INTERVAL - nextUpdateDelay;
                // Example: a trigger 300 ms after the wait began gives 1000 − 300 = 700 ms of
                // sleep; a wait that times out after 150 s gives a negative value and no sleep.
                if (minNextUpdateDelay.TotalMilliseconds > 0 && !m_CancelNodeUpdateLoop)
                {
                    // After the sleep, WaitOne(0) consumes any signal that arrived meanwhile. That
                    // signal causes no second send, and triggered then reports only whether such a
                    // late signal came in.
                    Thread.Sleep(minNextUpdateDelay);

                    //set not triggered since we are enforcing full keep alive with a max delay so that we don't send
                    //two successive keep alive updates
                    triggered = m_NodeUpdateRequired.WaitOne(0);
                }

                if (m_CancelNodeUpdateLoop)
                {
                    m_NodeUpdateRequired.Set();
                    break;
                }

                //buffer registration info:
                IProxyNodeSvcManagerResult result = null;
                Boolean registration = false;
                NodeInfo nodeInfoCache = null;
                RegistrationInfo registrationInfo = null;

                // The snapshot is taken under m_SyncRoot but sent outside it, so sub-service state
                // changes are not blocked for the length of the coordinator call.
                lock (m_SyncRoot)
                {
                    registration = m_RegistrationRequired;
                    // System information is refreshed on every pass, so a plain keep-alive also
                    // carries current values.
                    m_NodeInfo.SystemInfo = new SystemInfo(m_SystemInfoController.GetSystemInformation());
                    UpdateDirectoryInformation(m_NodeInfo);
                    nodeInfoCache = new NodeInfo(m_NodeInfo);
                }

                if (registration)
                {
                    MessageContext msgCtx = new MessageContext("REG_NODE");
                    lock (m_CommSyncRoot)
                    {
                        // The coordinator's reply fills registrationInfo through the ref
                        // parameter; a trace level that differs from the local one is applied at
                        // once.
                        result = m_NodeManager.Register(ref registrationInfo, new OrderRequest<NodeInfo>(msgCtx, nodeInfoCache));

                        //retrieve trace level:
                        if (null != registrationInfo && TraceLevelManager.GetTraceLevel() != registrationInfo.TraceLevel)
                        {
                            Tracer.Info(MessageContextHelper.GetMessage(msgCtx, string.Format("Changing trace level to <{0}>", registrationInfo.TraceLevel)));
                            TraceLevelManager.SetTraceLevel(registrationInfo.TraceLevel);
                        }
                    }

                    lock (m_SyncRoot)
                    {
                        // The reply bits set the communication conflict, license conflict and
                        // utilizable flags on NodeInfo.
                        if (!result.HasError)
                        {
                            m_NodeInfo.Registered = true;
                            m_NodeInfo.CommunicationConflict = registrationInfo.IsBitSet(NodeInfo.BitsNodeState.CommunicationConflict);
                            m_NodeInfo.LicenseConflict = registrationInfo.IsBitSet(NodeInfo.BitsNodeState.LicenseConflict);
                            m_NodeInfo.Utilizable = registrationInfo.IsBitSet(NodeInfo.BitsNodeState.Utilizable);
                            this.RegistrationInfo = registrationInfo;

                            m_RegistrationRequired = false;
                            if (m_NodeInfo.CommunicationConflict)
                            {
                                // With a communication conflict the node stays registered, but the
                                // next pass comes after 30 s instead of 150 s.
                                updateInterval = REG_RETRY_INTERVAL;
                            }
                            m_CommState = CommunicationState.Opened;
                            // Only after a successful registration can sub-service changes wake
                            // the loop early.
                            m_UpdateNodeState = true;
                        }
                        else
                        {
                            m_NodeInfo.Registered = false;
                            // A failed registration is retried every 30 s while communication is
                            // marked closed and early wake-ups are off.
                            m_RegistrationRequired = true;
                            updateInterval = REG_RETRY_INTERVAL;
                            m_CommState = CommunicationState.Closed;
                            m_UpdateNodeState = false;

                            //if az rejected our order we terminate:
                            if (result.Result.ResultValue == NodeSvcManagerResult.REJECTED)
                            {
                                // A REJECTED reply ends the loop for good; the node stays
                                // unregistered until Start runs again.
                                m_CancelNodeUpdateLoop = true;
                            }
                        }
                    }
                }
                else
                {
                    //update order:
                    MessageContext msgCtx = new MessageContext("UPD_NODE");

                    //submit order to az directory and wait for response
                    lock (m_CommSyncRoot)
                    {
                        // Same ref reply handling as Register, so the trace level is also taken
                        // from every successful update reply.
                        result = m_NodeManager.UpdateNodeState(ref registrationInfo, new OrderRequest<NodeInfo>(msgCtx, nodeInfoCache));

                        //retrieve trace level:
                        if (null != registrationInfo && TraceLevelManager.GetTraceLevel() != registrationInfo.TraceLevel)
                        {
                            Tracer.Info(MessageContextHelper.GetMessage(msgCtx, string.Format("Changing trace level to <{0}>", registrationInfo.TraceLevel)));
                            TraceLevelManager.SetTraceLevel(registrationInfo.TraceLevel);
                        }
                    }

                    lock (m_SyncRoot)
                    {
                        if (!result.HasError)
                        {
                            m_RegistrationRequired = false;
                            m_CommState = CommunicationState.Opened;
                            m_NodeInfo.CommunicationConflict = registrationInfo.IsBitSet(NodeInfo.BitsNodeState.CommunicationConflict);
                            m_NodeInfo.Utilizable = registrationInfo.IsBitSet(NodeInfo.BitsNodeState.Utilizable);
                            this.RegistrationInfo = registrationInfo;

                            if (m_NodeInfo.CommunicationConflict)
                            {
                                updateInterval = REG_RETRY_INTERVAL;
                            }
                        }
                        else
                        {
                            // Only NOT_REGISTERED sends the next pass back to Register with a 30 s
                            // retry. Any other error keeps the 150 s interval, leaves Registered
                            // unchanged and just marks communication closed.
                            m_RegistrationRequired = result.Result.ResultValue == NodeSvcManagerResult.NOT_REGISTERED;
                            if (m_RegistrationRequired)
                            {
                                m_NodeInfo.Registered = false;
                                updateInterval = REG_RETRY_INTERVAL;
                            }
                            // While closed, SynchronizeNodeStatus no longer wakes the loop, so
                            // recovery waits for the next timeout.
                            m_CommState = CommunicationState.Closed;
                        }
                    }
                }

                if (UpdateNodeStateResultAvailable != null)
                {
                    // Handler exceptions are logged rather than thrown, so a failing handler does
                    // not end the loop.
                    try { UpdateNodeStateResultAvailable(result, triggered); }
                    catch (Exception e) { Tracer.Error(e, "Unexpected exception while forwarding node update result."); }
                }
            }
            
        }
#endregion Node state update

        #region State change handling

        /// <summary>
        /// Ignores events from sub services that are no longer registered. An unhealthy sub service
        /// that must run is restarted instead of having its status synced.
        /// </summary>
        private void HandleSubserviceStateChanged(ISubService subService)
        {
            lock (m_SyncRoot)
            {
                if (m_SubServices.ContainsValue(subService))
                {
                    var status = subService.UpdateStatus();

                    //restart sub service if not healthy and marked as must start:
                    if (!status.IsHealthy && subService.StartRequired)
                    {
                        // The restart runs with m_SyncRoot held, blocking other state changes and
                        // the loop's snapshot until it returns.
                        subService.Stop();
                        subService.Start();
                    }
                    else
                    {
                        SynchronizeNodeStatus(status);
                    }
                }
            }
        }

        #endregion State change handling

        #endregion Methods

        #region Node status synchronization

        /// <summary>
        /// Called with m_SyncRoot held. Wakes the loop only when a property changed, registration
        /// has succeeded, a proxy exists and communication is open; exceptions are logged and
        /// swallowed.
        /// </summary>
        private void SynchronizeNodeStatus(ISubServiceStatus status)
        {
            try
            {
                Boolean triggerUpdate = false;
                Boolean someUpdate = false;

                someUpdate = SynchronizeProperties(status);

                if (m_UpdateNodeState && m_NodeManager != null)
                {
                    if (someUpdate)
                    {
                        UpdateDirectoryInformation(m_NodeInfo);

                        if (CommState == CommunicationState.Opened)
                            triggerUpdate = true;
                    }
                }


                if (triggerUpdate)
                    m_NodeUpdateRequired.Set();
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, "Unexpected exception while updating node state on coordinator.");
            }
        }

        /// <summary>
        /// For each read-write NodeInfo property whose ControlledBy attribute names this sub
        /// service, copies the value from status.NodeInfo into m_NodeInfo unless the current value
        /// compares equal. Returns whether any property was written.
        /// </summary>
        private Boolean SynchronizeProperties(ISubServiceStatus status)
        {
            Boolean someUpdate = false;
            System.Reflection.PropertyInfo[] properties = typeof(NodeInfo).GetProperties();

            foreach (System.Reflection.PropertyInfo property in properties)
            {
                if (!property.CanRead || !property.CanWrite)
                    continue;

                foreach (System.Attribute attr in System.Attribute.GetCustomAttributes(property))
                {
                    // Exact type comparison, so an attribute type derived from
                    // ControlledByAttribute is not matched.
                    if (attr.GetType() == typeof(ControlledByAttribute))
                    {
                        ControlledByAttribute controlAttr = attr as ControlledByAttribute;
                        if (controlAttr.SubServiceName == status.SubServiceName)
                        {
                            object value = property.GetValue(status.NodeInfo, null); //Assume indexerless property

                            //Compare IComparable type properties, for which values will be updated every cycle
                            object oldValue = property.GetValue(m_NodeInfo, null);
                            // A null current value is always overwritten. A non-null value must
                            // implement IComparable, or the cast throws and the callers log the
                            // exception. Example: old 5, new 5 gives CompareTo 0 and the property
                            // is skipped; old 5, new 7 writes 7 and sets someUpdate.
                            if (oldValue != null && ((IComparable)oldValue).CompareTo(value) == 0)
                                break;

                            property.SetValue(m_NodeInfo, value, null);
                            someUpdate = true;
                            // Only the first matching attribute of a property is handled.
                            break;
                        }
                    }

                }
            }

            return someUpdate;
        }

        /// <summary>
        /// Pulls fresh status from every registered sub service into m_NodeInfo and does not wake
        /// the loop. On any exception it returns false, even if earlier sub services already
        /// changed properties.
        /// </summary>
        private Boolean SynchronizeNodeStatus()
        {
            try
            {
                Boolean someUpdate = false;

                //sync subservices
                foreach (KeyValuePair<int, ISubService> entry in m_SubServices)
                {
                    // The status call on the right-hand side runs for every entry, so each sub
                    // service is synced even after one has reported a change.
                    someUpdate |= SynchronizeProperties(entry.Value.UpdateStatus());
                }

                return someUpdate;
            }
            catch (Exception e)
            {
                Tracer.Error(SENDER, e, "Failed to synchronize node status.");
            }

            return false;
        }

        /// <summary>
        /// Replaces both directory entries with new objects holding the configured paths and their
        /// current space information.
        /// </summary>
        private void UpdateDirectoryInformation(NodeInfo nodeInfoToUpdate)
        {
            DirectoryInformation workingDir = new DirectoryInformation();
            workingDir.DirectoryPath = UmfConfiguration.UmfSettings.WorkerSettings.WorkingDirectory;
            workingDir.SpaceInfo = SpaceInformationHelper.GetSpaceInfo(workingDir.DirectoryPath);
            nodeInfoToUpdate.WorkerConfig.WorkingDirectory = workingDir;

            DirectoryInformation resourceCacheDir = new DirectoryInformation();
            resourceCacheDir.DirectoryPath = UmfConfiguration.UmfSettings.WorkerSettings.ResourceCacheDirectory;
            resourceCacheDir.SpaceInfo = SpaceInformationHelper.GetSpaceInfo(resourceCacheDir.DirectoryPath);
            nodeInfoToUpdate.WorkerConfig.ResourceCacheDirectory = resourceCacheDir;
        }

        #endregion Node status synchronization

        #region Events

        /// <summary>
        /// Handlers are added and removed only by RegisterSubService and UnregisterSubService; the
        /// loop raises it after each coordinator call.
        /// </summary>
        private event Action<IProxyNodeSvcManagerResult, Boolean> UpdateNodeStateResultAvailable;

        #endregion Events

        #region IKeepAliveService

        /// <summary>
        /// Closed from construction until the first successful reply; after that, Opened after each
        /// successful reply and Closed after each failed one.
        /// </summary>
        public CommunicationState CommState
        {
            get { return m_CommState; }
        }

        /// <summary>
        /// An empty instance until a successful reply replaces it with the coordinator's.
        /// </summary>
        public RegistrationInfo RegistrationInfo { get; private set; }

        #endregion IKeepAliveService

        #region Setter
        /// <summary>
        /// Write-only; the list goes out with the next snapshot the loop sends.
        /// </summary>
        public List<Microsoft.UltraCam.UltraMap.Framework.Core.Assemblies.AssemblyVersionInfo> InstalledAssemblies
        {
            set
            {
                m_NodeInfo.InstalledAssemblies = value;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// After each coordinator call the local level is compared with the coordinator's level and
        /// updated when they differ.
        /// </summary>
        private ITraceLevelManager TraceLevelManager { get; set; }

        #endregion Properties
    }
}
