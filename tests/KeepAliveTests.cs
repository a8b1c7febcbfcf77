/*
 * Drives the node's keep-alive service against a test coordinator and checks the register, update
 * and unregister calls it makes and the results it passes on. The loop otherwise waits minutes
 * between updates, so the helpers reach into private members by reflection. They subscribe to the
 * private result event to collect one result per coordinator call, set the private wake-up event
 * to force an update now, and read the private node state the service holds. Each test subscribes
 * with Results before Start so the first registration result is not missed, then alternates
 * triggering with taking the next result.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Xunit;

namespace Microsoft.UltraCam.UltraMap.Framework.Node.Tests
{
    public class KeepAliveTests
    {
        /// <summary>
        /// Instance members that are not public; every reflection lookup here uses it, so each
        /// named field, event or method must be a non-public instance member of the type searched.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Stands in for a coordinator answer when results are passed straight to the worker:
        /// HasError is true for every value but OK, so NOT_REGISTERED counts as a failed update and
        /// OK as a successful one.
        /// </summary>
        private sealed class FakeResult : IProxyNodeSvcManagerResult
        {
            public FakeResult(NodeSvcManagerResult value) { Result = new NodeSvcManagerResultData { ResultValue = value }; }
            public bool HasError { get { return Result.ResultValue != NodeSvcManagerResult.OK; } }
            public NodeSvcManagerResultData Result { get; private set; }
        }

        /// <summary>
        /// Looks the field up on the object's runtime type; a misspelt name makes GetField return
        /// null and the call throw NullReferenceException, and a wrong T throws
        /// InvalidCastException.
        /// </summary>
        private static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, Private).GetValue(target); }

        /// <summary>
        /// The node state the keep-alive service holds; the tests read its Registered flag and
        /// worker properties after each coordinator answer.
        /// </summary>
        private static NodeInfo Sent(KeepAliveService keepAlive) { return Field<NodeInfo>(keepAlive, "m_NodeInfo"); }

        /// <summary>The results the keep-alive loop hands to its sub-services, one per call to the coordinator.</summary>
        private static BlockingCollection<IProxyNodeSvcManagerResult> Results(KeepAliveService keepAlive)
        {
            // Thread safe: the event is raised on the keep-alive thread while the test blocks in
            // TryTake on its own thread.
            var results = new BlockingCollection<IProxyNodeSvcManagerResult>();
            // The event is not public, so its add accessor is invoked directly; the handler drops
            // the second, bool argument and queues only the result.
            typeof(KeepAliveService).GetEvent("UpdateNodeStateResultAvailable", Private).AddMethod
                .Invoke(keepAlive, new object[] { new Action<IProxyNodeSvcManagerResult, bool>((result, triggered) => results.Add(result)) });
            return results;
        }

        private static NodeSvcManagerResult Next(BlockingCollection<IProxyNodeSvcManagerResult> results)
        {
            IProxyNodeSvcManagerResult result;
            // Waits up to 30 s and fails the test instead of hanging if the loop never answers;
            // results come out in the order the loop raised them.
            Assert.True(results.TryTake(out result, 30000));
            return result.Result.ResultValue;
        }

        // The loop waits 150 s (30 s after a failure) unless triggered: set its private AutoResetEvent instead of waiting.
        private static NodeSvcManagerResult Trigger(KeepAliveService keepAlive, BlockingCollection<IProxyNodeSvcManagerResult> results)
        {
            // An AutoResetEvent lets one waiter through and resets, so each Set wakes the loop for
            // one update; the result taken next belongs to that update only if no earlier result
            // is still queued.
            Field<AutoResetEvent>(keepAlive, "m_NodeUpdateRequired").Set();
            return Next(results);
        }

        /// <summary>
        /// Register carries the host name, the configured node port, a subscribed running worker
        /// with 2 CPU slots, and the coordinator's Verbose trace level becomes the node's; a later
        /// update picks up the new level Warning.
        /// </summary>
        [Fact]
        public void NodeRegistersKeepsAliveWithCoordinatorTraceLevelAndUnregistersOnStop()
        {
            using (var coordinator = new TestCoordinator { TraceLevel = TraceLevel.Verbose })
            using (var node = new TestNode())
            {
                // Tracer's level is process wide: the finally puts it back to Info so later tests
                // do not run at Warning.
                try
                {
                    // Subscribed before Start, so the registration result cannot be raised before
                    // the handler is attached.
                    var results = Results(node.KeepAlive);
                    node.KeepAlive.Start();
                    Assert.Equal(NodeSvcManagerResult.OK, Next(results));
                    Assert.Equal("Register", coordinator.Calls.Take());
                    NodeInfo registered = coordinator.NodeStates.Take();
                    Assert.Equal(Dns.GetHostName(), registered.Name);
                    Assert.Equal(UmfConfiguration.NodeSvcPortNumber, registered.NodeConfig.NodeSvcPortNumber);
                    Assert.True(registered.Subscribed);
                    Assert.False(registered.WorkerStopped);
                    // A TestNode built without arguments reports 2 CPU slots; the worker's slot
                    // setting travels in WorkerConfig.ProcessConfig.
                    Assert.Equal(2, registered.WorkerConfig.ProcessConfig.MaxCpuProcessSlots);
                    Assert.True(Sent(node.KeepAlive).Registered);
                    Assert.Equal(TraceLevel.Verbose, Tracer.GetTraceLevel());

                    // The answer to the next update carries Warning, and the node applies it to
                    // Tracer on that update.
                    coordinator.TraceLevel = TraceLevel.Warning;
                    Assert.Equal(NodeSvcManagerResult.OK, Trigger(node.KeepAlive, results));
                    Assert.Equal("UpdateNodeState", coordinator.Calls.Take());
                    Assert.True(coordinator.NodeStates.Take().Registered);
                    Assert.Equal(TraceLevel.Warning, Tracer.GetTraceLevel());

                    // Stop while an update is inside its coordinator call: the update ends and Stop unregisters without waiting for it to time out
                    coordinator.NodeDelayMs = 3000;
                    // Sets the event directly instead of calling Trigger, which would block in
                    // Next until the delayed answer arrived; Stop has to run while the update call
                    // is still in progress.
                    Field<AutoResetEvent>(node.KeepAlive, "m_NodeUpdateRequired").Set();
                    // Taking the call shows the update has reached the coordinator, which now
                    // holds its answer for NodeDelayMs.
                    Assert.Equal("UpdateNodeState", coordinator.Calls.Take());
                    var watch = Stopwatch.StartNew();
                    node.KeepAlive.Stop();
                    // 30 s leaves room for the 3 s delay and the unregister call, so only a Stop
                    // that waits far longer fails.
                    Assert.True(watch.ElapsedMilliseconds < 30000, "Stop took " + watch.ElapsedMilliseconds + " ms.");
                    // The interrupted update still raises its result, and it is OK.
                    Assert.Equal(NodeSvcManagerResult.OK, Next(results));
                    Assert.Equal("Unregister", coordinator.Calls.Take());
                    Assert.False(Sent(node.KeepAlive).Registered);
                }
                finally
                {
                    Tracer.SetTraceLevel(TraceLevel.Info);
                }
            }
        }

        /// <summary>
        /// With every node call answered REJECTED, the keep-alive thread ends after the first
        /// registration, the channel is closed, and neither the wake-up event nor Stop sends
        /// another call.
        /// </summary>
        [Fact]
        public void RejectedRegistrationEndsKeepAliveLoopAndStopSendsNoUnregister()
        {
            using (var coordinator = new TestCoordinator { NodeAnswer = NodeSvcManagerResult.REJECTED })
            using (var node = new TestNode())
            {
                var results = Results(node.KeepAlive);
                node.KeepAlive.Start();
                Assert.Equal(NodeSvcManagerResult.REJECTED, Next(results));
                Assert.Equal("Register", coordinator.Calls.Take());
                // Join returns true only if the loop thread has ended within 5 s, so no retry
                // continues after the rejection.
                Assert.True(Field<Thread>(node.KeepAlive, "m_NodeUpdateThread").Join(5000));
                Assert.Equal(CommunicationState.Closed, node.KeepAlive.CommState);
                Assert.False(Sent(node.KeepAlive).Registered);

                // The thread has ended, so this Set wakes nobody; the check below confirms that
                // neither it nor Stop produces a coordinator call.
                Field<AutoResetEvent>(node.KeepAlive, "m_NodeUpdateRequired").Set();
                node.KeepAlive.Stop();
                string call;
                // If a call does arrive within 1.5 s, its name becomes the failure message.
                Assert.False(coordinator.Calls.TryTake(out call, 1500), call);
            }
        }

        /// <summary>
        /// REJECTED on an update closes the channel but leaves the node registered; NOT_REGISTERED
        /// clears Registered, so the next update goes out as Register and reopens the channel.
        /// </summary>
        [Fact]
        public void UpdateAnsweredNotRegisteredMakesNodeRegisterAgain()
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode())
            {
                var results = Results(node.KeepAlive);
                node.KeepAlive.Start();
                Assert.Equal(NodeSvcManagerResult.OK, Next(results));

                coordinator.NodeAnswer = NodeSvcManagerResult.REJECTED;
                Assert.Equal(NodeSvcManagerResult.REJECTED, Trigger(node.KeepAlive, results));
                Assert.Equal(CommunicationState.Closed, node.KeepAlive.CommState);
                Assert.True(Sent(node.KeepAlive).Registered);

                coordinator.NodeAnswer = NodeSvcManagerResult.NOT_REGISTERED;
                Assert.Equal(NodeSvcManagerResult.NOT_REGISTERED, Trigger(node.KeepAlive, results));
                Assert.False(Sent(node.KeepAlive).Registered);

                coordinator.NodeAnswer = NodeSvcManagerResult.OK;
                Assert.Equal(NodeSvcManagerResult.OK, Trigger(node.KeepAlive, results));
                // No call was taken before, so ToArray holds every call since Start in order: the
                // first Register, the updates answered REJECTED and NOT_REGISTERED, then Register
                // in place of an update because Registered was false.
                Assert.Equal(new[] { "Register", "UpdateNodeState", "UpdateNodeState", "Register" }, coordinator.Calls.ToArray());
                Assert.Equal(CommunicationState.Opened, node.KeepAlive.CommState);
                Assert.True(Sent(node.KeepAlive).Registered);
            }
        }

        [Fact]
        public void UnreachableCoordinatorLeavesNodeUnregisteredAndRegistrationIsRetried()
        {
            using (var node = new TestNode())
            {
                var results = Results(node.KeepAlive);
                node.KeepAlive.Start();
                // No coordinator is listening yet, so the first registration fails; only the
                // arrival of a result is awaited, not its value.
                Next(results);
                Assert.Equal(CommunicationState.Closed, node.KeepAlive.CommState);
                Assert.False(Sent(node.KeepAlive).Registered);

                using (var coordinator = new TestCoordinator())
                {
                    // Once a coordinator listens, the triggered update goes out as Register
                    // because the node never registered.
                    Assert.Equal(NodeSvcManagerResult.OK, Trigger(node.KeepAlive, results));
                    Assert.Equal("Register", coordinator.Calls.Take());
                    Assert.Equal(CommunicationState.Opened, node.KeepAlive.CommState);
                    Assert.True(Sent(node.KeepAlive).Registered);
                }
            }
        }

        /// <summary>
        /// Changes to the worker's subscription and CPU slot count reach the coordinator without a
        /// trigger, well inside the 150 s wait, and setting an unchanged value sends nothing.
        /// </summary>
        [Fact]
        public void WorkerStateChangesReachCoordinatorOnlyWhenChanged()
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode())
            {
                var results = Results(node.KeepAlive);
                node.KeepAlive.Start();
                Assert.Equal(NodeSvcManagerResult.OK, Next(results));
                // Discards the registration state, so the next NodeStates item comes from the
                // change below.
                coordinator.NodeStates.Take();

                NodeInfo state;
                node.Worker.IsSubscribed = false;
                Assert.True(coordinator.NodeStates.TryTake(out state, 30000));
                Assert.False(state.Subscribed);

                node.Worker.MaxNumberOfCpuProcessSlots = 5;
                Assert.True(coordinator.NodeStates.TryTake(out state, 30000));
                Assert.Equal(5, state.WorkerConfig.ProcessConfig.MaxCpuProcessSlots);

                node.Worker.MaxNumberOfCpuProcessSlots = 5;
                // The same value again: no state arrives within 2 s.
                Assert.False(coordinator.NodeStates.TryTake(out state, 2000));

                // Only the properties the worker owns are copied from its status.
                MethodInfo synchronize = typeof(KeepAliveService).GetMethod("SynchronizeProperties", Private);
                // A status the worker builds itself, so it is applied; three of its properties are
                // changed before it is passed in.
                var status = node.Worker.UpdateStatus();
                status.NodeInfo.SupportedProcessFeatures = ProcessFeature.GpuProcessing;
                status.NodeInfo.NodeRestarted = false;
                status.NodeInfo.Utilizable = true;
                // Returns true because the held state changed: SupportedProcessFeatures is copied,
                // while NodeRestarted and Utilizable keep the service's own values, true and
                // false, instead of those set here.
                Assert.True((bool)synchronize.Invoke(node.KeepAlive, new object[] { status }));
                Assert.Equal(ProcessFeature.GpuProcessing, Sent(node.KeepAlive).SupportedProcessFeatures);
                Assert.True(Sent(node.KeepAlive).NodeRestarted);
                Assert.False(Sent(node.KeepAlive).Utilizable);
                // The same status again changes nothing, so the call returns false.
                Assert.False((bool)synchronize.Invoke(node.KeepAlive, new object[] { status }));

                var other = new NodeStatus("OtherSubService", false, 7, 0);
                // A status from another sub-service is not applied: the call returns false and the
                // slot count stays 5.
                Assert.False((bool)synchronize.Invoke(node.KeepAlive, new object[] { other }));
                Assert.Equal(5, Sent(node.KeepAlive).WorkerConfig.ProcessConfig.MaxCpuProcessSlots);
            }
        }

        /// <summary>
        /// Failed results are counted in a row: two failures, an OK and two more leave the task
        /// running because the OK restarts the count; only the third failure in a row aborts the
        /// task, which then reports an unsuccessful SetFinished.
        /// </summary>
        [Fact]
        public void ThreeFailedNodeUpdatesInARowAbortRunningTasks()
        {
            using (var coordinator = new TestCoordinator())
            {
                // Not in a using block: how the node is shut down depends on whether the third
                // call returned.
                var node = new TestNode();
                Task third = null;
                try
                {
                    // A 30 s task stays running while the failures below are fed in.
                    Assert.True(node.Worker.StartTask(TestNode.Descriptor(1, 1), node.SampleTaskParams(runSeconds: 30)));
                    // Progress reaching the coordinator shows the executor has started before any
                    // failure arrives.
                    Assert.True(Wait.Until(() => coordinator.Progress.Count > 0, 30000));

                    var failed = new FakeResult(NodeSvcManagerResult.NOT_REGISTERED);
                    // Called directly rather than through the keep-alive loop, so the test alone
                    // decides the order of answers.
                    node.Worker.HandleNodeUpdateResult(failed, false);
                    node.Worker.HandleNodeUpdateResult(failed, false);
                    node.Worker.HandleNodeUpdateResult(new FakeResult(NodeSvcManagerResult.OK), false);
                    node.Worker.HandleNodeUpdateResult(failed, false);
                    node.Worker.HandleNodeUpdateResult(failed, false);
                    Assert.True(node.Worker.IsWorking);

                    // Runs on another thread so that a blocked call fails the assertion after 15 s
                    // instead of hanging the test.
                    third = Task.Run(() => node.Worker.HandleNodeUpdateResult(failed, false));
                    Assert.True(third.Wait(15000), "HandleNodeUpdateResult did not return (deadlock on the worker's lock).");
                    Assert.False(node.Worker.IsWorking);
                    ExecutionResult result;
                    Assert.True(coordinator.Finished.TryTake(out result, 30000));
                    Assert.False(result.IsOk);
                }
                finally
                {
                    // The node is disposed normally only when the third call has finished.
                    if (third == null || third.IsCompleted)
                        node.Dispose();
                    else
                    {
                        // Worker.Stop would wait for the deadlocked lock: only close the worker's services.
                        Field<System.ServiceModel.ServiceHost>(node.Worker, "m_TaskProcessingServiceHost").Abort();
                        Field<System.ServiceModel.ServiceHost>(node.Worker, "m_TaskExecutionServiceHost").Abort();
                    }
                }
            }
        }
    }
}
