// Stand-in for the UltraMap coordinator, which in the real system commands many nodes. It hosts the node-manager and
// task-update services at the coordinator port of UMNode.exe.config, prints one line per call it receives and per answer
// it gets, and reads commands from stdin:
//   task <jobId> <taskId> <inputDir> <targetDir> <resourceDir> [maxSeconds] [runSeconds]
//   abort <jobId> <taskId>
//   config <operation> [args...]      (an operation of IWcfBackEndSvcConfiguration)
//   report <dir>
//   fileaction <jobId> <taskId> <source> <destination>   (as a running task asks the node for it: copy into its target)
//   tracelevel <level>
//   quit
// Commands go to the node that registered last. The stand-in holds no licence: it hands out the LicenseConflict bit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using Microsoft.UltraCam.UltraMap.Framework.Core.BackEnd.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;

namespace Microsoft.UltraCam.UltraMap.Framework.Coordinator
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class CoordinatorService : IWcfNodeSvcManager, IWcfTaskUpdate
    {
        private readonly object m_SyncRoot = new object();
        private readonly Dictionary<string, NodeInfo> m_Nodes = new Dictionary<string, NodeInfo>();
        /// <summary>Dispatched tasks (global id) and their target directories.</summary>
        private readonly Dictionary<string, string> m_Tasks = new Dictionary<string, string>();

        public TraceLevel TraceLevel { get; set; } = TraceLevel.Info;

        /// <summary>The node that registered last.</summary>
        public NodeInfo Node { get; private set; }

        public static void Print(string message)
        {
            lock (typeof(CoordinatorService))
                Console.Out.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " COORDINATOR " + message);
        }

        #region IWcfNodeSvcManager

        public NodeSvcManagerResultData Register(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request)
        {
            NodeInfo node = request.Order;
            lock (m_SyncRoot)
            {
                m_Nodes[node.Name] = node;
                Node = node;
            }
            Print("Register " + Describe(node));
            registrationInfo = NewRegistrationInfo();
            return Answer(NodeSvcManagerResult.OK);
        }

        public NodeSvcManagerResultData UpdateNodeState(ref RegistrationInfo registrationInfo, OrderRequest<NodeInfo> request)
        {
            NodeInfo node = request.Order;
            Print("UpdateNodeState " + Describe(node));
            lock (m_SyncRoot)
            {
                if (!m_Nodes.ContainsKey(node.Name))
                    return Answer(NodeSvcManagerResult.NOT_REGISTERED);
                m_Nodes[node.Name] = node;
                Node = node;
            }
            registrationInfo = NewRegistrationInfo();
            return Answer(NodeSvcManagerResult.OK);
        }

        public NodeSvcManagerResultData Unregister(OrderRequest<string> request)
        {
            Print("Unregister node=<" + request.Order + ">");
            lock (m_SyncRoot)
            {
                if (!m_Nodes.Remove(request.Order))
                    return Answer(NodeSvcManagerResult.NOT_REGISTERED);
                if (Node != null && Node.Name == request.Order)
                    Node = null;
            }
            return Answer(NodeSvcManagerResult.OK);
        }

        private RegistrationInfo NewRegistrationInfo()
        {
            return new RegistrationInfo { TraceLevel = TraceLevel, NodeState = (int)NodeInfo.BitsNodeState.LicenseConflict };
        }

        private static NodeSvcManagerResultData Answer(NodeSvcManagerResult result)
        {
            Print("  -> " + result);
            return new NodeSvcManagerResultData { ResultValue = result };
        }

        private static string Describe(NodeInfo node)
        {
            return "node=<" + node.Name + "> node_port=<" + node.NodeConfig.NodeSvcPortNumber + "> subscribed=<" + node.Subscribed
                + "> cpu_slots=<" + node.WorkerConfig.ProcessConfig.MaxCpuProcessSlots + "> gpu_slots=<" + node.WorkerConfig.ProcessConfig.MaxGpuProcessSlots
                + "> free_cpu_slots=<" + node.FreeCpuProcessSlots + "> worker_stopped=<" + node.WorkerStopped
                + "> features=<" + node.WorkerConfig.ProcessConfig.ProcessFeature + "> tasks=<" + node.ProcessInfo + ">";
        }

        #endregion IWcfNodeSvcManager

        #region IWcfTaskUpdate

        public void AddTask(TaskDescriptor task, string targetDir)
        {
            lock (m_SyncRoot)
                m_Tasks[task.GlobalId] = targetDir;
        }

        public void RemoveTask(TaskDescriptor task)
        {
            lock (m_SyncRoot)
                m_Tasks.Remove(task.GlobalId);
        }

        public bool HasTask(TaskDescriptor task)
        {
            lock (m_SyncRoot)
                return m_Tasks.ContainsKey(task.GlobalId);
        }

        public TaskUpdateResultData SetExecutionProgress(ProcessDescriptor processDescriptor, ExecutionProgress progress)
        {
            Print("SetExecutionProgress task=<" + processDescriptor.Task.GlobalId + "> progress=<" + progress.Percent.ToString("F0") + "%> message=<" + progress.Message + ">");
            return TaskAnswer(processDescriptor, false);
        }

        public TaskUpdateResultData CommitOutputFileSets(ProcessDescriptor processDescriptor, List<FileSetEntity> entities, Guid batchId)
        {
            foreach (FileSetEntity entity in entities)
                Print("CommitOutputFileSets task=<" + processDescriptor.Task.GlobalId + "> batch=<" + batchId + "> file_set=<" + entity.Id
                    + "> root=<" + entity.RootPath + "> files=<" + string.Join(",", entity.FileNames) + ">");
            string targetDir = TargetDir(processDescriptor);
            if (targetDir != null)
                JobDataSetFileControl.AddFileSets(targetDir, entities);
            return TaskAnswer(processDescriptor, false);
        }

        public TaskUpdateResultData CommitOutputBatches(ProcessDescriptor processDescriptor, List<BatchEntity> entities)
        {
            foreach (BatchEntity entity in entities)
                Print("CommitOutputBatches task=<" + processDescriptor.Task.GlobalId + "> batch=<" + entity.Id + "> job=<" + entity.JobId
                    + "> file_sets=<" + string.Join(",", entity.FileSetIds) + ">");
            string targetDir = TargetDir(processDescriptor);
            if (targetDir != null)
                JobDataSetFileControl.AddBatches(targetDir, entities);
            return TaskAnswer(processDescriptor, false);
        }

        public TaskUpdateResultData SetFinished(ProcessDescriptor processDescriptor, ExecutionResult result, MessageContext context)
        {
            var text = new StringBuilder();
            text.AppendFormat("SetFinished job=<{0}> task=<{1}> exit_code=<{2}> state=<{3}>", processDescriptor.Task.JobId, processDescriptor.Task.TaskId, result.ExitCode, result.State);
            foreach (ExecutionStep step in result.Steps)
            {
                text.AppendFormat("\n    step '{0}' {1} exit_code=<{2}/{3}> duration=<{4}>", step.Description,
                    step.Skipped ? "skipped" : step.Finished ? "finished" : "not finished", step.ExitCode, step.CustomExitCode, step.Duration);
                foreach (var item in step.Log.StatusList)
                    text.AppendFormat("\n        {0}: {1}", item.Level, item.Message);
            }
            Print(text.ToString());
            return TaskAnswer(processDescriptor, true);
        }

        public TaskUpdateResultData IsTaskStillAssigned(ProcessDescriptor processDescriptor, MessageContext context)
        {
            Print("IsTaskStillAssigned task=<" + processDescriptor.Task.GlobalId + ">");
            if (!HasTask(processDescriptor.Task))
            {
                Print("  -> " + TaskUpdateResult.OwnershipLost);
                return new TaskUpdateResultData { ResultValue = TaskUpdateResult.OwnershipLost };
            }
            return TaskAnswer(processDescriptor, false);
        }

        private string TargetDir(ProcessDescriptor processDescriptor)
        {
            string targetDir;
            lock (m_SyncRoot)
                m_Tasks.TryGetValue(processDescriptor.Task.GlobalId, out targetDir);
            return targetDir;
        }

        private TaskUpdateResultData TaskAnswer(ProcessDescriptor processDescriptor, bool finished)
        {
            TaskUpdateResult result = HasTask(processDescriptor.Task) ? TaskUpdateResult.Ok : TaskUpdateResult.InvalidProcessId;
            if (finished)
                RemoveTask(processDescriptor.Task);
            Print("  -> " + result);
            return new TaskUpdateResultData { ResultValue = result };
        }

        #endregion IWcfTaskUpdate
    }

    internal static class Program
    {
        private static CoordinatorService s_Coordinator;

        private static int Main()
        {
            s_Coordinator = new CoordinatorService();
            var host = new ServiceHost(s_Coordinator);
            var hostInfo = new HostInfo(UmfConfiguration.CoordinatorHostName, UmfConfiguration.CoordinatorSvcPortNumber);
            Binding binding = ConfigNodeSvcManager<NetTcpBinding>.GetBinding();
            host.AddServiceEndpoint(typeof(IWcfNodeSvcManager), binding, ConfigNodeSvcManager<NetTcpBinding>.GetEndpointAddress(hostInfo).Uri);
            host.AddServiceEndpoint(typeof(IWcfTaskUpdate), binding, ConfigTaskUpdate<NetTcpBinding>.GetEndpointAddress(hostInfo).Uri);
            host.Open();
            CoordinatorService.Print("Listening at " + ConfigNodeSvcManager<NetTcpBinding>.GetEndpointAddress(hostInfo).Uri);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "quit")
                    break;
                try
                {
                    Execute(words);
                }
                catch (Exception ex)
                {
                    CoordinatorService.Print("Command failed: " + ex.Message);
                }
            }
            host.Abort();
            return 0;
        }

        private static void Execute(string[] words)
        {
            switch (words[0])
            {
                case "tracelevel":
                    s_Coordinator.TraceLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), words[1], true);
                    CoordinatorService.Print("Trace level for the nodes: " + s_Coordinator.TraceLevel);
                    break;
                case "task":
                    StartTask(words);
                    break;
                case "abort":
                    var task = new TaskDescriptor(int.Parse(words[1]), int.Parse(words[2]));
                    CallNode<IWcfTaskProcessing>(ConfigTaskProcessing<NetTcpBinding>.GetBinding(), ConfigTaskProcessing<NetTcpBinding>.GetEndpointAddress(NodeHost()),
                        "AbortTask " + task.GlobalId, node => node.AbortTask(task));
                    break;
                case "config":
                    Configure(words[1], words.Skip(2).ToArray());
                    break;
                case "report":
                    string directory = Path.GetFullPath(words[1]);
                    CallNode<IWcfBackEndReport>(ConfigNodeBackEndReport<NetTcpBinding>.GetBinding(), ConfigNodeBackEndReport<NetTcpBinding>.GetEndpointAddress(NodeHost()),
                        "CreateReport " + directory, node => node.CreateReport(directory));
                    break;
                case "fileaction":
                    var action = new FileAction(words[3], words[4], CopyAction.Copy);
                    CallNode<IWcfTaskExecutionFeedback>(ConfigTaskExecutionFeedback.GetBinding(), ConfigTaskExecutionFeedback.GetEndpointAddress(NodeHost(), ""),
                        "ProcessFileAction " + words[3] + " " + words[4], node => node.ProcessFileAction(new ProcessDescriptor(new TaskDescriptor(int.Parse(words[1]), int.Parse(words[2]))), action));
                    break;
                default:
                    CoordinatorService.Print("Unknown command: " + words[0]);
                    break;
            }
        }

        private static void StartTask(string[] words)
        {
            var task = new TaskDescriptor(int.Parse(words[1]), int.Parse(words[2]));
            var definition = new SampleTask.SampleTask
            {
                InputDirectory = Path.GetFullPath(words[3]),
                ResourceDirectory = Path.GetFullPath(words[5]),
                RunSeconds = words.Length > 7 ? int.Parse(words[7]) : 0
            };
            TaskParams taskParams = definition.Serialize();
            taskParams.TargetDir = Path.GetFullPath(words[4]);
            taskParams.MaxExecutionTimeInSec = words.Length > 6 ? int.Parse(words[6]) : 3600;
            taskParams.ExecutionMode = TaskExecutionMode.Cpu;
            taskParams.PipelineName = "Coordinator";
            taskParams.JobContextName = "Job" + task.JobId;

            bool known = s_Coordinator.HasTask(task);
            s_Coordinator.AddTask(task, taskParams.TargetDir);
            object accepted = CallNode<IWcfTaskProcessing>(ConfigTaskProcessing<NetTcpBinding>.GetBinding(), ConfigTaskProcessing<NetTcpBinding>.GetEndpointAddress(NodeHost()),
                "StartTask " + task.GlobalId, node => node.StartTask(new ProcessDescriptor(task), taskParams));
            if (!known && !true.Equals(accepted))
                s_Coordinator.RemoveTask(task);
        }

        /// <summary>Calls an operation of IWcfBackEndSvcConfiguration by name, its arguments parsed from the words (a missing one is null).</summary>
        private static void Configure(string operation, string[] args)
        {
            MethodInfo method = new[] { typeof(IWcfBackEndSvcConfiguration) }.Concat(typeof(IWcfBackEndSvcConfiguration).GetInterfaces())
                .SelectMany(t => t.GetMethods()).First(m => string.Equals(m.Name, operation, StringComparison.OrdinalIgnoreCase));
            object[] values = method.GetParameters().Select((p, i) => i >= args.Length ? null
                : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, args[i], true)
                : Convert.ChangeType(args[i], p.ParameterType)).ToArray();
            CallNode<IWcfBackEndSvcConfiguration>(ConfigBackEndSvcConfiguration<NetTcpBinding>.GetBinding(), ConfigBackEndSvcConfiguration<NetTcpBinding>.GetEndpointAddress(NodeHost()),
                method.Name + " " + string.Join(" ", args), node => method.Invoke(node, values));
        }

        private static HostInfo NodeHost()
        {
            NodeInfo node = s_Coordinator.Node;
            if (node == null)
                throw new InvalidOperationException("No node is registered.");
            return new HostInfo(node.Name, node.NodeConfig.NodeSvcPortNumber);
        }

        private static object CallNode<TContract>(Binding binding, EndpointAddress address, string call, Func<TContract, object> operation)
        {
            CoordinatorService.Print("Calling " + call + " at " + address.Uri);
            try
            {
                object answer = ServiceConfig.Call(binding, address, operation);
                CoordinatorService.Print("  answer of " + call.Split(' ')[0] + ": " + Format(answer));
                return answer;
            }
            catch (Exception ex)
            {
                CoordinatorService.Print("  " + call.Split(' ')[0] + " failed: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
                return null;
            }
        }

        private static string Format(object answer)
        {
            if (answer == null || answer is string || answer.GetType().IsPrimitive || answer.GetType().IsEnum)
                return answer == null ? "(none)" : answer.ToString();
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                new DataContractSerializer(answer.GetType()).WriteObject(writer, answer);
            return "\n" + text;
        }
    }
}
