using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin;
using Microsoft.UltraCam.UltraMap.Framework.Node;
using Xunit;

// The tests open services on the ports of the settings file: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.UltraCam.UltraMap.Framework.Node.Tests
{
    /// <summary>
    /// Polls the condition every 50 ms and returns false once more than timeoutMs has passed. The
    /// condition is always evaluated at least once, even with a timeout of 0.
    /// </summary>
    internal static class Wait
    {
        public static bool Until(Func<bool> condition, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// A coordinator double at the coordinator port of the settings: records every call and answers as the test sets it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal sealed class TestCoordinator : IWcfNodeSvcManager, IWcfTaskUpdate, IDisposable
    {
        private readonly ServiceHost m_Host;

        public TestCoordinator()
        {
            m_Host = new ServiceHost(this);
            var binding = ConfigNodeSvcManager<NetTcpBinding>.GetBinding();
            m_Host.AddServiceEndpoint(typeof(IWcfNodeSvcManager), binding, ConfigNodeSvcManager<NetTcpBinding>.GetEndpointAddress(UmfConfiguration.Coordinator).Uri);
            m_Host.AddServiceEndpoint(typeof(IWcfTaskUpdate), binding, ConfigTaskUpdate<NetTcpBinding>.GetEndpointAddress(UmfConfiguration.Coordinator).Uri);
            m_Host.Open();
        }

        public NodeSvcManagerResult NodeAnswer { get; set; } = NodeSvcManagerResult.OK;
        public TraceLevel TraceLevel { get; set; } = TraceLevel.Info;
        public TaskUpdateResult TaskAnswer { get; set; } = TaskUpdateResult.Ok;
        /// <summary>How long Register and UpdateNodeState take to answer.</summary>
        public int NodeDelayMs { get; set; }

        /// <summary>Operation names in the order received.</summary>
        public BlockingCollection<string> Calls { get; } = new BlockingCollection<string>();
        public BlockingCollection<NodeInfo> NodeStates { get; } = new BlockingCollection<NodeInfo>();
        public BlockingCollection<ExecutionResult> Finished { get; } = new BlockingCollection<ExecutionResult>();
        public BlockingCollection<ExecutionProgress> Progress { get; } = new BlockingCollection<ExecutionProgress>();

        public NodeSvcManagerResultData Register(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request) { return Node("Register", ref registrationInfo, request.Order); }
        public NodeSvcManagerResultData UpdateNodeState(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request) { return Node("UpdateNodeState", ref registrationInfo, request.Order); }

        public NodeSvcManagerResultData Unregister(OrderRequest<string> request)
        {
            Calls.Add("Unregister");
            return new NodeSvcManagerResultData { ResultValue = NodeAnswer };
        }

        private NodeSvcManagerResultData Node(string call, ref RegistrationInfo registrationInfo, NodeInfo node)
        {
            // The node state is recorded before the call name. A test that has taken "Register"
            // from Calls therefore already finds its NodeInfo in NodeStates.
            NodeStates.Add(node);
            Calls.Add(call);
            // The delay comes after the recording, so a test can see the call while its answer is
            // still pending.
            Thread.Sleep(NodeDelayMs);
            // The ref parameter is replaced on every call, handing TraceLevel back to the node
            // with each answer.
            registrationInfo = new RegistrationInfo { TraceLevel = TraceLevel };
            return new NodeSvcManagerResultData { ResultValue = NodeAnswer };
        }

        public TaskUpdateResultData SetExecutionProgress(ProcessDescriptor processDescriptor, ExecutionProgress progress) { Progress.Add(progress); return Task("SetExecutionProgress"); }
        public TaskUpdateResultData CommitOutputFileSets(ProcessDescriptor processDescriptor, System.Collections.Generic.List<FileSetEntity> entities, Guid batchId) { return Task("CommitOutputFileSets"); }
        public TaskUpdateResultData CommitOutputBatches(ProcessDescriptor processDescriptor, System.Collections.Generic.List<BatchEntity> entities) { return Task("CommitOutputBatches"); }
        public TaskUpdateResultData IsTaskStillAssigned(ProcessDescriptor processDescriptor, MessageContext context) { return Task("IsTaskStillAssigned"); }

        public TaskUpdateResultData SetFinished(ProcessDescriptor processDescriptor, ExecutionResult result, MessageContext context)
        {
            // As with progress, the result is recorded before the call name, so it is present once
            // "SetFinished" shows in Calls.
            Finished.Add(result);
            return Task("SetFinished");
        }

        private TaskUpdateResultData Task(string call)
        {
            Calls.Add(call);
            // ErrorMessage is null only for Ok. Any other answer carries a message naming it.
            return new TaskUpdateResultData { ResultValue = TaskAnswer, ErrorMessage = TaskAnswer == TaskUpdateResult.Ok ? null : "answer " + TaskAnswer };
        }

        /// <summary>
        /// Abort does not wait for calls in flight, such as one sleeping in NodeDelayMs.
        /// </summary>
        public void Dispose() { m_Host.Abort(); }
    }

    /// <summary>
    /// A started WorkerSubService, joined to a KeepAliveService as UMNode joins them, working in its own temporary directories.
    /// </summary>
    internal sealed class TestNode : IDisposable
    {
        public TestNode(int cpuSlots = 2)
        {
            // A fresh root per node keeps files left by other tests out of its directories.
            Root = Path.Combine(Path.GetTempPath(), "umnode-tests", Guid.NewGuid().ToString("N"));
            WorkingDirectory = Path.Combine(Root, "work");
            CacheDirectory = Path.Combine(Root, "cache");
            // These settings are process-wide, so each TestNode overwrites those of the one
            // before. This holds only while tests run one at a time.
            UmfConfiguration.UmfSettings.WorkerSettings.WorkingDirectory = WorkingDirectory;
            UmfConfiguration.UmfSettings.WorkerSettings.ResourceCacheDirectory = CacheDirectory;

            KeepAlive = new KeepAliveService(UmfConfiguration.CoordinatorHostName, UmfConfiguration.CoordinatorSvcPortNumber,
                UmfConfiguration.NodeSvcPortNumber, true, true, new UMNode());
            Worker = new WorkerSubService(UmfConfiguration.CoordinatorHostName, UmfConfiguration.CoordinatorSvcPortNumber, UmfConfiguration.NodeSvcPortNumber,
                false, false, cpuSlots, 0, CacheDirectory, WorkingDirectory, 10, KeepAlive);
            // A failed Initialize fails the test here, before Start.
            Assert.True(Worker.Initialize());
            Worker.Start();
        }

        public string Root { get; private set; }
        public string WorkingDirectory { get; private set; }
        public string CacheDirectory { get; private set; }
        public KeepAliveService KeepAlive { get; private set; }
        public WorkerSubService Worker { get; private set; }

        /// <summary>A directory under the test's root holding the given files (name, content, name, content...).</summary>
        public string Directory(string name, params string[] files)
        {
            string path = Path.Combine(Root, name);
            System.IO.Directory.CreateDirectory(path);
            // Entries are read as name and content pairs. A trailing name without content is
            // skipped, and an empty list only creates the directory.
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                // a running task may be reading the files of an earlier call
                if (!File.Exists(Path.Combine(path, files[i])))
                    File.WriteAllText(Path.Combine(path, files[i]), files[i + 1]);
            }
            return path;
        }

        /// <summary>A sample task over two input files and one resource file, with its results going to &lt;root&gt;/target.</summary>
        public TaskParams SampleTaskParams(int runSeconds = 0, int maxSeconds = 600)
        {
            var definition = new Framework.SampleTask.SampleTask
            {
                InputDirectory = Directory("input", "a.txt", "alpha beta\ngamma\n", "b.txt", "one two three\n"),
                ResourceDirectory = Directory("resource", "r.dat", "resource data"),
                RunSeconds = runSeconds
            };
            return Task(definition, maxSeconds);
        }

        public TaskParams Task(TaskDefinition definition, int maxSeconds = 600)
        {
            TaskParams task = definition.Serialize();
            // Every task of one node writes into the same target directory.
            task.TargetDir = Path.Combine(Root, "target");
            task.MaxExecutionTimeInSec = maxSeconds;
            return task;
        }

        public static ProcessDescriptor Descriptor(int jobId, int taskId)
        {
            return new ProcessDescriptor(new TaskDescriptor(jobId, taskId));
        }

        public void Dispose()
        {
            // Teardown runs in reverse order of creation: the worker stops before the
            // KeepAliveService it was given is disposed.
            Worker.Stop();
            KeepAlive.Dispose();
            // A failed delete, for instance over files still open, does not fail the test.
            try { System.IO.Directory.Delete(Root, true); }
            catch (Exception) { }
        }
    }
}
