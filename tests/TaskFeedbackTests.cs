/*
 * Calls the node's task execution feedback and request services over WCF, as a running task's
 * executor would, and checks how the node answers. File actions are confined to the task's target
 * directory, calls for unknown or cancelled tasks are refused, and commit errors from the
 * coordinator come back to the caller. Channel opens a client to the service on this host at the
 * configured node port, and each test aborts its channel at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Xunit;
using FeedbackResult = Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data.TaskFeedbackFileActionResult.TaskFeedbackResult;

namespace Microsoft.UltraCam.UltraMap.Framework.Node.Tests
{
    public class TaskFeedbackTests
    {
        private static T Channel<T>()
        {
            var node = new HostInfo(Dns.GetHostName(), UmfConfiguration.NodeSvcPortNumber);
            // The same binding and address serve both the feedback and the request contract used
            // in these tests.
            return new ChannelFactory<T>(ConfigTaskExecutionFeedback.GetBinding(), ConfigTaskExecutionFeedback.GetEndpointAddress(node, "")).CreateChannel();
        }

        [Fact]
        public void SampleTaskReportsThroughFeedbackAndRequestServices()
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode())
            {
                Assert.True(node.Worker.StartTask(TestNode.Descriptor(1, 1), node.SampleTaskParams()));
                // Waits on the count without taking the result, so Single below can still read it.
                Assert.True(Wait.Until(() => coordinator.Finished.Count == 1));

                // the plug-in reports any failed operation as a task error
                Assert.True(coordinator.Finished.Single().IsOk);
                Assert.Contains("SetExecutionProgress", coordinator.Calls);
                Assert.Contains("CommitOutputFileSets", coordinator.Calls);
                Assert.Contains("CommitOutputBatches", coordinator.Calls);
                // The last progress report sent is 100 percent.
                Assert.Equal(100.0, coordinator.Progress.Last().Percent);
                // The plug-in's file action puts its copy under target/fileaction.
                Assert.True(File.Exists(Path.Combine(node.Root, "target", "fileaction", "a.txt.result")));
            }
        }

        [Fact]
        public void ProcessFileActionStaysInTargetAndServesOnlyRunningTasks()
        {
            using (var coordinator = new TestCoordinator())
            using (var node = new TestNode())
            {
                ProcessDescriptor task = TestNode.Descriptor(2, 1);
                TaskParams parameters = node.SampleTaskParams(runSeconds: 30);
                Assert.True(node.Worker.StartTask(task, parameters));
                // both progress reports sent: the executor now sleeps in Execute
                Assert.True(Wait.Until(() => coordinator.Progress.Count == 2));

                string files = node.Directory("files", "c.txt", "copy", "m.txt", "move");
                string target = Path.Combine(node.Root, "target");
                var feedback = Channel<IWcfTaskExecutionFeedback>();

                // A target with .. that resolves outside the target directory is refused as a task
                // exception, and nothing is written there.
                TaskFeedbackFileActionResult result = feedback.ProcessFileAction(task, new FileAction(Path.Combine(files, "c.txt"), "../outside", CopyAction.Copy));
                Assert.Equal(FeedbackResult.TaskException, result.Result);
                Assert.Contains("outside of the target directory", result.Status.ToString());
                Assert.False(File.Exists(Path.Combine(node.Root, "outside")));

                // A relative target is resolved under node.Root/target and its missing directories
                // are created; Copy leaves the source in place.
                result = feedback.ProcessFileAction(task, new FileAction(Path.Combine(files, "c.txt"), "copied/c.txt", CopyAction.Copy));
                Assert.Equal(FeedbackResult.Succeeded, result.Result);
                Assert.Equal("copy", File.ReadAllText(Path.Combine(target, "copied", "c.txt")));
                Assert.True(File.Exists(Path.Combine(files, "c.txt")));

                // Move removes the source file.
                result = feedback.ProcessFileAction(task, new FileAction(Path.Combine(files, "m.txt"), "moved/m.txt", CopyAction.Move));
                Assert.Equal(FeedbackResult.Succeeded, result.Result);
                Assert.Equal("move", File.ReadAllText(Path.Combine(target, "moved", "m.txt")));
                Assert.False(File.Exists(Path.Combine(files, "m.txt")));

                // A descriptor that matches no running task is answered TaskCanceled.
                result = feedback.ProcessFileAction(TestNode.Descriptor(99, 99), new FileAction(Path.Combine(files, "c.txt"), "unknown.txt", CopyAction.Copy));
                Assert.Equal(FeedbackResult.TaskCanceled, result.Result);

                // StartTask keeps the given parameters: this marks the running worker's task cancelled (and ends it)
                parameters.Cancelled = true;
                result = feedback.ProcessFileAction(task, new FileAction(Path.Combine(files, "c.txt"), "cancelled.txt", CopyAction.Copy));
                Assert.Equal(FeedbackResult.TaskCanceled, result.Result);
                // Neither refused action left a file in the target.
                Assert.False(File.Exists(Path.Combine(target, "unknown.txt")));
                Assert.False(File.Exists(Path.Combine(target, "cancelled.txt")));

                ((ICommunicationObject)feedback).Abort();
                // The cancelled task still ends and sends its SetFinished.
                Assert.True(Wait.Until(() => coordinator.Finished.Count == 1));
            }
        }

        /// <summary>
        /// Without a coordinator both commits come back as UnexpectedError with "Communication
        /// error"; with a coordinator answering OwnershipLost, that answer and its message reach
        /// the caller unchanged.
        /// </summary>
        [Fact]
        public void CommitErrorsComeBackToTheTask()
        {
            // No task is started for this descriptor, yet the commits are still passed on to the
            // coordinator.
            ProcessDescriptor task = TestNode.Descriptor(3, 1);
            var fileSet = new FileSetEntity(Guid.NewGuid(), "root", new[] { "a.txt" });
            var batch = new BatchEntity(Guid.NewGuid(), 3, new[] { fileSet.Id });
            using (var node = new TestNode())
            {
                var feedback = Channel<IWcfTaskExecutionFeedback>();
                TaskUpdateResultData result = feedback.CommitOutputFileSets(task, new List<FileSetEntity> { fileSet }, batch.Id);
                Assert.Equal(TaskUpdateResult.UnexpectedError, result.ResultValue);
                Assert.Equal("Communication error", result.ErrorMessage);
                result = feedback.CommitBatch(task, batch);
                Assert.Equal(TaskUpdateResult.UnexpectedError, result.ResultValue);
                Assert.Equal("Communication error", result.ErrorMessage);

                using (var coordinator = new TestCoordinator { TaskAnswer = TaskUpdateResult.OwnershipLost })
                {
                    result = feedback.CommitOutputFileSets(task, new List<FileSetEntity> { fileSet }, batch.Id);
                    Assert.Equal(TaskUpdateResult.OwnershipLost, result.ResultValue);
                    Assert.Equal("answer OwnershipLost", result.ErrorMessage);
                }
                ((ICommunicationObject)feedback).Abort();
            }
        }

        /// <summary>
        /// Descriptor 4,1 belongs to no task on this node, so both queries return false.
        /// </summary>
        [Fact]
        public void RequestsForAnotherNodesTaskAreRefused()
        {
            using (var node = new TestNode())
            {
                var request = Channel<IWcfTaskExecutionRequest>();
                List<FileSetEntity> fileSets;
                List<BatchEntity> batches;
                Assert.False(request.GetFileSets(out fileSets, TestNode.Descriptor(4, 1), node.Root, null, null));
                Assert.False(request.GetOutputBatches(out batches, TestNode.Descriptor(4, 1), node.Root));
                ((ICommunicationObject)request).Abort();
            }
        }
    }
}
