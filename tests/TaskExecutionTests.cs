/*
 * Runs tasks through the node's worker sub-service and checks the execution result the test
 * coordinator receives through SetFinished. A task is started either over the node's WCF task
 * processing endpoint, as a coordinator would, or by calling the worker directly; the executor
 * runs the Pre-Execute, Execute, Move Result and Post-Execute steps, and the result arrives in the
 * coordinator's Finished queue. FaultyTask supplies executors that fail in two ways, and
 * reflection reads the worker's pending update table and fires its retry timer callback. Executor
 * processes are found by scanning /proc, so these tests need a Linux-style process file system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin;
using Xunit;

namespace Microsoft.UltraCam.UltraMap.Framework.Node.Tests
{
    /// <summary>A test plug-in whose executor fails: 1 = the status file path is a directory, 2 = Execute exits the executor.</summary>
    [DataContract]
    [Guid("c7a1e3d2-6b4f-4e0a-9d8c-2f1b5a7e9c30")]
    public class FaultyTask : TaskDefinition
    {
        /// <summary>
        /// 0 runs normally, while 1 and 2 select the faults in the summary; as a data member it is
        /// kept when the task definition is serialized.
        /// </summary>
        [DataMember] public int Fault { get; set; }

        public override TaskResult PreExecute(ICache cache)
        {
            // A directory in place of the status file keeps the executor from writing it, which
            // shows as ERROR_TASK_EXECUTOR in the Execute step.
            if (Fault == 1)
                Directory.CreateDirectory(TaskExecutionEnvironment.GetTaskProcessStatusFilePath(new TaskParams { WorkingDir = WorkingDirectory }));
            return new TaskResult(TaskReturnCode.OK, 0, null);
        }

        public override TaskResult Execute(ProcessDescriptor processIdentifier)
        {
            if (Fault == 2)
                System.Environment.Exit(0);
            return new TaskResult(TaskReturnCode.OK, 0, null);
        }

        public override TaskResult PostExecute(ICache cache) { return new TaskResult(TaskReturnCode.OK, 0, null); }
    }

    public class TaskExecutionTests
    {
        /// <summary>
        /// The step descriptions exactly as they appear in ExecutionResult.Steps; Step looks them
        /// up by this text.
        /// </summary>
        private static readonly string[] Steps = { "Pre-Execute", "Execute", "Move Result", "Post-Execute" };

        [Fact]
        public void DispatchedTaskRunsInExecutorAndReportsItsResultToCoordinator()
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode())
            {
                // as the coordinator dispatches it: over a channel to the node's task processing service
                var nodeHost = new HostInfo(Dns.GetHostName(), UmfConfiguration.NodeSvcPortNumber);
                TaskParams task = node.SampleTaskParams();
                // The assertion takes StartTask's answer, which only accepts the task; its result
                // comes later, through SetFinished.
                Assert.True(ServiceConfig.Call(ConfigTaskProcessing<NetTcpBinding>.GetBinding(), ConfigTaskProcessing<NetTcpBinding>.GetEndpointAddress(nodeHost),
                    (IWcfTaskProcessing processing) => processing.StartTask(TestNode.Descriptor(1, 1), task)));

                ExecutionResult result = NextFinished(coordinator);
                Assert.True(result.IsOk, Describe(result));
                Assert.Equal(TaskState.Finished, result.State);
                foreach (string name in Steps)
                    Assert.True(Step(result, name).Finished && !Step(result, name).Skipped && !Step(result, name).HasError, name + ": " + Describe(result));

                string target = Path.Combine(node.Root, "target");
                // The sample plug-in writes one .result file per input file; the expected counts
                // match the sample input and resource the test node provides.
                Assert.Contains("lines=<2> words=<3> characters=<17> resource=<1 files, 13 bytes>", File.ReadAllText(Path.Combine(target, "a.txt.result")));
                Assert.Contains("lines=<1> words=<3>", File.ReadAllText(Path.Combine(target, "b.txt.result")));
                Assert.True(File.Exists(Path.Combine(target, "task_1_1.log")));
                // The per-task working directory, named task_process as in 1_1, is removed once
                // the task ends.
                Assert.False(Directory.Exists(Path.Combine(node.WorkingDirectory, "1_1")));
            }
        }

        /// <summary>
        /// Each refusal changes one condition: an unknown plug-in GUID, the same descriptor while
        /// it runs, the slot limit lowered to 1 with one task running, and an unsubscribed node;
        /// restoring the condition lets the second task start.
        /// </summary>
        [Fact]
        public void StartTaskRefusesUnknownPluginRunningTaskFullSlotsAndUnsubscribedNode()
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode(cpuSlots: 2))
            {
                ProcessDescriptor first = TestNode.Descriptor(2, 1), second = TestNode.Descriptor(2, 2);
                TaskParams unknown = node.SampleTaskParams();
                unknown.TypeGuid = Guid.NewGuid();
                Assert.False(node.Worker.StartTask(first, unknown));

                Assert.True(node.Worker.StartTask(first, node.SampleTaskParams(runSeconds: 30)));
                // Same descriptor as the task already running.
                Assert.False(node.Worker.StartTask(first, node.SampleTaskParams(runSeconds: 30)));

                node.Worker.MaxNumberOfCpuProcessSlots = 1;
                // The one running task already fills the single slot.
                Assert.False(node.Worker.StartTask(second, node.SampleTaskParams(runSeconds: 30)));
                node.Worker.MaxNumberOfCpuProcessSlots = 2;

                node.Worker.IsSubscribed = false;
                Assert.False(node.Worker.StartTask(second, node.SampleTaskParams(runSeconds: 30)));
                node.Worker.IsSubscribed = true;
                Assert.True(node.Worker.StartTask(second, node.SampleTaskParams(runSeconds: 30)));

                // end both here, so that no SetFinished is left to retry after the coordinator is gone
                Assert.True(node.Worker.AbortTask(first.Task));
                Assert.True(node.Worker.AbortTask(second.Task));
                // One SetFinished per aborted task; taking both makes the test wait until both
                // were sent.
                NextFinished(coordinator);
                NextFinished(coordinator);
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void FailingExecutorGivesAnErrorInTheExecuteStep(int fault)
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode())
            {
                Assert.True(node.Worker.StartTask(TestNode.Descriptor(3, fault), node.Task(new FaultyTask { Fault = fault })));

                ExecutionResult result = NextFinished(coordinator);
                Assert.False(result.IsOk);
                Assert.False(Step(result, "Pre-Execute").HasError, Describe(result));
                ExecutionStep execute = Step(result, "Execute");
                Assert.True(execute.HasError && execute.Finished, Describe(result));
                // Fault 1 breaks the executor's status file and fault 2 ends the executor before
                // it reports, and the two show as different errors in the Execute step log.
                var expected = fault == 1 ? TaskExecutionEnvironment.Error.ERROR_TASK_EXECUTOR : TaskExecutionEnvironment.Error.ERROR_READ_TASKRESULT;
                Assert.Contains(expected.message, execute.Log.ToString());
                // The working directory is removed even after a failing executor.
                Assert.False(Directory.Exists(Path.Combine(node.WorkingDirectory, "3_" + fault)));
            }
        }

        [Fact]
        public void ResultsGoToTargetAndLogsToLoggingTarget()
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode())
            {
                string logs = Path.Combine(node.Root, "logs"), target = Path.Combine(node.Root, "target");
                // Only input, resource and logging target are set; results still go to
                // node.Root/target.
                var definition = new Framework.SampleTask.SampleTask
                {
                    InputDirectory = node.Directory("input", "a.txt", "x y"),
                    ResourceDirectory = node.Directory("resource", "r.dat", "r"),
                    TargetLoggingDir = logs
                };
                Assert.True(node.Worker.StartTask(TestNode.Descriptor(4, 1), node.Task(definition)));

                ExecutionResult result = NextFinished(coordinator);
                Assert.True(result.IsOk, Describe(result));
                Assert.Contains("words=<2>", File.ReadAllText(Path.Combine(target, "a.txt.result")));
                Assert.True(File.Exists(Path.Combine(logs, "task_4_1.log")));
                // With TargetLoggingDir set, the task log goes there and not into the result
                // target.
                Assert.False(File.Exists(Path.Combine(target, "task_4_1.log")));
                Assert.Contains("Moved 1 log file(s) to <" + logs + ">", Step(result, "Move Result").Log.ToString());
            }
        }

        [Fact]
        public void ResultIsKeptAndSentAgainWhenCoordinatorWasUnreachable()
        {
            // No coordinator listens while the task runs, so SetFinished fails and the result
            // stays in m_TasksToUpdate with its try count; once a coordinator is up, firing the
            // timer callback sends that same result and the entry is removed.
            using (var node = new TestNode())
            {
                ProcessDescriptor task = TestNode.Descriptor(5, 1);
                Assert.True(node.Worker.StartTask(task, node.Task(new FaultyTask())));

                WorkerTaskUpdateItem item = null;
                // Waits until at least one delivery attempt has failed, so the entry is inspected
                // after its first try.
                Assert.True(Wait.Until(() => (item = PendingUpdate(node.Worker, task.Task.GlobalId)) != null && item.UpdateTries >= 1));
                Assert.True(item.TaskProcessResult.IsOk, Describe(item.TaskProcessResult));
                Assert.Equal(TaskState.Finished, item.TaskProcessResult.State);

                using (var coordinator = new TestCoordinator())
                {
                    // the retry timer waits 30-90 s: fire its callback now
                    typeof(WorkerSubService).GetMethod("UpdateTaskStateTimerCallback", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(node.Worker, new object[] { task.Task.GlobalId });

                    ExecutionResult result = NextFinished(coordinator);
                    Assert.True(result.IsOk);
                    // The same step descriptions in the same order show that the kept result is
                    // the one sent.
                    Assert.Equal(item.TaskProcessResult.Steps.Select(s => s.Description), result.Steps.Select(s => s.Description));
                    Assert.True(Wait.Until(() => PendingUpdate(node.Worker, task.Task.GlobalId) == null));
                }
            }
        }

        /// <summary>
        /// Abort ends a running executor within 5 s, and a 2 s maximum execution time ends a 30 s
        /// task well before 25 s; both skip Execute and give a result that is not OK.
        /// </summary>
        [Fact]
        public void AbortAndMaxExecutionTimeStopTheExecutorAndSkipExecute()
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode())
            {
                ProcessDescriptor task = TestNode.Descriptor(6, 1);
                Assert.True(node.Worker.StartTask(task, node.SampleTaskParams(runSeconds: 30)));
                Assert.True(Wait.Until(() => ExecutorRunning(node)));
                Assert.True(node.Worker.AbortTask(task.Task));
                Assert.True(Wait.Until(() => !ExecutorRunning(node), 5000));
                ExecutionResult aborted = NextFinished(coordinator);
                Assert.True(Step(aborted, "Execute").Skipped, Describe(aborted));
                Assert.False(aborted.IsOk);

                var watch = Stopwatch.StartNew();
                Assert.True(node.Worker.StartTask(TestNode.Descriptor(6, 2), node.SampleTaskParams(runSeconds: 30, maxSeconds: 2)));
                ExecutionResult timedOut = NextFinished(coordinator, 25000);
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(25), watch.Elapsed.ToString());
                Assert.True(Step(timedOut, "Execute").Skipped, Describe(timedOut));
                Assert.NotEqual(TaskReturnCode.OK, timedOut.ExitCode);
                Assert.True(Wait.Until(() => !ExecutorRunning(node), 5000));
            }
        }

        /// <summary>
        /// Takes the next SetFinished result in arrival order, or fails after the timeout.
        /// </summary>
        private static ExecutionResult NextFinished(TestCoordinator coordinator, int timeoutMs = 30000)
        {
            ExecutionResult result;
            Assert.True(coordinator.Finished.TryTake(out result, timeoutMs), "SetFinished did not arrive.");
            return result;
        }

        private static ExecutionStep Step(ExecutionResult result, string name)
        {
            // Single throws unless exactly one step has this description.
            return result.Steps.Single(s => s.Description == name);
        }

        private static string Describe(ExecutionResult result)
        {
            // Builds an assertion message from the overall exit code and each step's description,
            // exit code, skipped flag and log.
            return result.ExitCode + " " + string.Join("; ", result.Steps.Select(s => s.Description + " " + s.ExitCode + (s.Skipped ? " skipped" : "") + " [" + s.Log + "]"));
        }

        private static WorkerTaskUpdateItem PendingUpdate(WorkerSubService worker, string key)
        {
            var tasks = (Dictionary<string, WorkerTaskUpdateItem>)Field(worker, "m_TasksToUpdate");
            WorkerTaskUpdateItem item;
            // Read under the worker's own lock object, since the worker's threads add and remove
            // entries while the test polls.
            lock (Field(worker, "m_SyncRoot"))
                return tasks.TryGetValue(key, out item) ? item : null;
        }

        private static object Field(WorkerSubService worker, string name)
        {
            return typeof(WorkerSubService).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(worker);
        }

        /// <summary>A process whose command line holds the node's working directory: the task executor.</summary>
        private static bool ExecutorRunning(TestNode node)
        {
            // Entries in /proc that are not processes, or whose process exits during the scan,
            // throw on read and count as no match.
            return Directory.GetDirectories("/proc").Any(dir =>
            {
                try { return File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(node.WorkingDirectory); }
                catch (Exception) { return false; }
            });
        }
    }
}
