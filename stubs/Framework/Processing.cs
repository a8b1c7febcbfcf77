// Stand-in for the UltraMap framework: task plug-ins, the task-execution environment, the task services' contracts
// and the proxy to the coordinator's task-update service (Core.Processing.*, Processing.Helper, Environment).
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
using System.Threading;
using System.Xml;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using Microsoft.UltraCam.UltraMap.Framework.Core.Assemblies;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Helper;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin;
using Microsoft.UltraCam.UltraMap.Framework.Environment;

namespace Microsoft.UltraCam.UltraMap.Framework.Environment
{
    /// <summary>The GPU devices of this machine (NVIDIA device files).</summary>
    public class GpuEnvironment
    {
        public int DeviceCount
        {
            get { return Directory.Exists("/dev") ? Directory.GetFiles("/dev", "nvidia[0-9]*").Length : 0; }
        }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Processing.Helper
{
    /// <summary>Tracks the peak memory of a process: samples VmHWM from /proc while the process runs.</summary>
    public class JobOject : IDisposable
    {
        private readonly int m_ProcessId;
        private readonly Timer m_Timer;
        private long? m_PeakMemoryUsage;

        public JobOject(Process process)
        {
            m_ProcessId = process.Id;
            m_Timer = new Timer(state => Sample(), null, 0, 200);
        }

        public long GetPeakMemoryUsage()
        {
            Sample();
            if (!m_PeakMemoryUsage.HasValue)
                throw new InvalidOperationException("No memory usage known for process " + m_ProcessId + ".");
            return m_PeakMemoryUsage.Value;
        }

        private void Sample()
        {
            try
            {
                string line = File.ReadAllLines("/proc/" + m_ProcessId + "/status").FirstOrDefault(l => l.StartsWith("VmHWM:"));
                if (line != null)
                    m_PeakMemoryUsage = Math.Max(m_PeakMemoryUsage ?? 0, long.Parse(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024);
            }
            catch (Exception)
            {
                // the process has ended
            }
        }

        public void Dispose() { m_Timer.Dispose(); }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin
{
    public class TaskPlugInInfo
    {
        public TaskPlugInInfo(Type type)
        {
            Type = type;
            Id = type.GUID;
            GpuSupport = ((TaskDefinition)FormatterServices.GetUninitializedObject(type)).GpuSupport;
        }

        public Guid Id { get; private set; }
        public bool GpuSupport { get; private set; }
        public Type Type { get; private set; }
    }

    [DataContract]
    public class TaskResult
    {
        public TaskResult(TaskReturnCode exitCode, int customExitCode, Status processLog)
        {
            ExitCode = exitCode;
            CustomExitCode = customExitCode;
            ProcessLog = processLog ?? new Status();
        }

        [DataMember] public TaskReturnCode ExitCode { get; private set; }
        [DataMember] public int CustomExitCode { get; private set; }
        [DataMember] public Status ProcessLog { get; private set; }
    }

    /// <summary>
    /// A task plug-in: a [DataContract] subclass with a [Guid] (its plug-in id). PreExecute and PostExecute run in the node,
    /// Execute in the task-executor process. The definition travels as DataContract XML in TaskParams.SerializedDefinition.
    /// </summary>
    [DataContract]
    public abstract class TaskDefinition
    {
        private TaskParams m_TaskParams;

        [DataMember] public string TargetLoggingDir { get; set; }

        public string TargetDir { get { return m_TaskParams.TargetDir; } }
        public string WorkingDirectory { get { return m_TaskParams.WorkingDir; } }
        public string ResultDirectory { get { return Path.Combine(WorkingDirectory, "result"); } }
        public string LoggingDirectory { get { return Path.Combine(WorkingDirectory, "log"); } }

        public virtual bool GpuSupport { get { return false; } }

        public abstract TaskResult PreExecute(ICache cache);
        public abstract TaskResult Execute(ProcessDescriptor processIdentifier);
        public abstract TaskResult PostExecute(ICache cache);

        public static TaskDefinition Deserialize(TaskParams taskParams, Type type)
        {
            var serializer = new DataContractSerializer(type);
            using (var reader = XmlReader.Create(new StringReader(taskParams.SerializedDefinition)))
            {
                var definition = (TaskDefinition)serializer.ReadObject(reader);
                definition.m_TaskParams = taskParams;
                return definition;
            }
        }

        /// <summary>Writes the definition into its task parameters (new ones for a new definition) and returns them.</summary>
        public TaskParams Serialize()
        {
            if (m_TaskParams == null)
                m_TaskParams = new TaskParams { TypeGuid = GetType().GUID };

            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text))
                new DataContractSerializer(GetType()).WriteObject(writer, this);
            m_TaskParams.SerializedDefinition = text.ToString();
            return m_TaskParams;
        }
    }

    /// <summary>The task plug-ins' assemblies.</summary>
    public class TaskAssemblyLoaderArgs : IAssemblyLoaderArgs
    {
        public string Context { get { return "Task Plugins"; } }

        public IEnumerable<string> AssemblyFiles
        {
            get { return TaskCheckHelper.GetTaskPlugIns().Select(p => p.Type.Assembly.Location).Distinct(); }
        }

        public static IAssemblyLoaderArgs GetLoaderArgs() { return new TaskAssemblyLoaderArgs(); }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Helper
{
    public static class TaskCheckHelper
    {
        private static readonly Lazy<List<TaskPlugInInfo>> s_PlugIns = new Lazy<List<TaskPlugInInfo>>(FindTaskPlugIns);

        /// <summary>The task plug-ins, each with whether it can run here. True when this machine supports GPU tasks.</summary>
        public static bool IsGpuProcessingSupported(out IEnumerable<ValuePair<TaskPlugInInfo, bool>> isTaskSupported, out GpuEnvironment gpuEnvironment)
        {
            gpuEnvironment = new GpuEnvironment();
            bool gpuSupported = gpuEnvironment.DeviceCount > 0;
            isTaskSupported = GetTaskPlugIns().Select(p => new ValuePair<TaskPlugInInfo, bool>(p, !p.GpuSupport || gpuSupported)).ToList();
            return gpuSupported;
        }

        /// <summary>Non-abstract TaskDefinition subclasses in the assemblies beside the running program.</summary>
        public static List<TaskPlugInInfo> GetTaskPlugIns() { return s_PlugIns.Value; }

        private static List<TaskPlugInInfo> FindTaskPlugIns()
        {
            var plugIns = new List<TaskPlugInInfo>();
            string framework = typeof(TaskDefinition).Assembly.GetName().Name;
            foreach (string file in AssemblyDependencyCollector.GetAssemblyFilesBesideProgram())
            {
                Type[] types;
                try
                {
                    Assembly assembly = Assembly.LoadFrom(file);
                    if (!assembly.GetReferencedAssemblies().Any(r => r.Name == framework))
                        continue;
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                catch (Exception)
                {
                    continue;
                }
                plugIns.AddRange(types.Where(t => !t.IsAbstract && typeof(TaskDefinition).IsAssignableFrom(t)).Select(t => new TaskPlugInInfo(t)));
            }
            return plugIns;
        }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Processing
{
    /// <summary>The files and the process through which the node runs a task in the task-executor process.</summary>
    public static class TaskExecutionEnvironment
    {
        public static class Error
        {
            public static ErrorCode ERROR_THREAD_ABORTED { get; } = new ErrorCode(201, "The task execution has been aborted.");
            public static ErrorCode ERROR_CREATE_WORKINGDIR { get; } = new ErrorCode(202, "Failed to create the working directory structure.");
            public static ErrorCode ERROR_WRITE_TASKDEFINITION { get; } = new ErrorCode(203, "Failed to write the task definition file.");
            public static ErrorCode ERROR_INIT_TASKEXECUTOR { get; } = new ErrorCode(204, "Failed to initialize the task execution process.");
            public static ErrorCode ERROR_READ_TASKRESULT { get; } = new ErrorCode(205, "Failed to read the task execution result.");
            public static ErrorCode ERROR_TASK_EXECUTOR { get; } = new ErrorCode(206, "The task execution process failed.");
            public static ErrorCode ERROR_START_TASKEXECUTOR { get; } = new ErrorCode(207, "Failed to start the task execution process.");
        }

        public static readonly string TaskExecutorFileName = "TaskExecutor.exe";

        public static string GetTaskParamFilePath(TaskParams task) { return Path.Combine(task.WorkingDir, "task_params.xml"); }

        public static string GetTaskProcessStatusFilePath(TaskParams task) { return Path.Combine(task.WorkingDir, "task_status.xml"); }

        /// <summary>Makes (does not start) the task-executor process for the task's parameter and status files.</summary>
        public static bool InitTaskExecutor(out Process process, out Status status, TaskParams task, MessageContext context)
        {
            process = null;
            status = new Status();
            string executor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TaskExecutorFileName);
            if (!File.Exists(executor))
            {
                status.AddError("The task executor <" + executor + "> does not exist.");
                return false;
            }

            process = new Process();
            process.StartInfo = new ProcessStartInfo(executor, "\"" + GetTaskParamFilePath(task) + "\" \"" + GetTaskProcessStatusFilePath(task) + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = task.WorkingDir
            };
            Tracer.Verbose(LogHelper.CreateLogMessage(context, "Task executor prepared (cmd=<" + executor + " " + process.StartInfo.Arguments + ">)."));
            return true;
        }

        public static bool PrepareEnvironment(TaskDefinition task)
        {
            Directory.CreateDirectory(task.WorkingDirectory);
            Directory.CreateDirectory(task.ResultDirectory);
            Directory.CreateDirectory(task.LoggingDirectory);
            return true;
        }

        public static void TraceStandardOutputsAsVerbose(StringBuilder stdOut, StringBuilder stdErr, MessageContext context)
        {
            foreach (string line in Lines(stdOut).Concat(Lines(stdErr)))
                Tracer.Verbose(LogHelper.CreateLogMessage(context, "TASK> " + line));
        }

        public static void TraceStandardOutputs(StringBuilder stdOut, StringBuilder stdErr, MessageContext context)
        {
            foreach (string line in Lines(stdOut))
                Tracer.Info(LogHelper.CreateLogMessage(context, "TASK> " + line));
            foreach (string line in Lines(stdErr))
                Tracer.Error(LogHelper.CreateLogMessage(context, "TASK> " + line));
        }

        private static IEnumerable<string> Lines(StringBuilder text)
        {
            return text.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication
{
    public interface IProxyTaskResult
    {
        bool HasError { get; }
        bool HasCommError { get; }
        CommunicationError CommunicationError { get; }
        TaskUpdateResultData Result { get; }
    }

    /// <summary>The coordinator's task-update service, seen from the node.</summary>
    public interface IProxyTaskProcess
    {
        void SetExecutionProgress(ProcessDescriptor processDescriptor, ExecutionProgress progress);
        IProxyTaskResult CommitOutputFileSets(ProcessDescriptor processDescriptor, List<FileSetEntity> entities, Guid batchId);
        IProxyTaskResult CommitOutputBatches(ProcessDescriptor processDescriptor, List<BatchEntity> entities);
        IProxyTaskResult SetFinished(ProcessDescriptor processDescriptor, ExecutionResult result, MessageContext context);
        IProxyTaskResult IsTaskStillAssigned(ProcessDescriptor processDescriptor, MessageContext context);
    }

    /// <summary>The task-update service that the coordinator hosts.</summary>
    [ServiceContract]
    public interface IWcfTaskUpdate
    {
        [OperationContract] TaskUpdateResultData SetExecutionProgress(ProcessDescriptor processDescriptor, ExecutionProgress progress);
        [OperationContract] TaskUpdateResultData CommitOutputFileSets(ProcessDescriptor processDescriptor, List<FileSetEntity> entities, Guid batchId);
        [OperationContract] TaskUpdateResultData CommitOutputBatches(ProcessDescriptor processDescriptor, List<BatchEntity> entities);
        [OperationContract] TaskUpdateResultData SetFinished(ProcessDescriptor processDescriptor, ExecutionResult result, MessageContext context);
        [OperationContract] TaskUpdateResultData IsTaskStillAssigned(ProcessDescriptor processDescriptor, MessageContext context);
    }

    /// <summary>The node's task processing service: the coordinator dispatches and aborts tasks through it.</summary>
    [ServiceContract]
    public interface IWcfTaskProcessing : IWcfBase
    {
        [OperationContract] bool StartTask(ProcessDescriptor processIdentifier, TaskParams task);
        [OperationContract] bool AbortTask(TaskDescriptor task);
    }

    /// <summary>The running task reports to the node through it.</summary>
    [ServiceContract]
    public interface IWcfTaskExecutionFeedback
    {
        [OperationContract] TaskFeedbackFileActionResult ProcessFileAction(ProcessDescriptor processDescriptor, FileAction fileAction);
        [OperationContract] void SetExecutionProgress(ProcessDescriptor processDescriptor, ExecutionProgress progress);
        [OperationContract] TaskUpdateResultData CommitOutputFileSets(ProcessDescriptor processDescriptor, List<FileSetEntity> entities, Guid batchId);
        [OperationContract] TaskUpdateResultData CommitBatch(ProcessDescriptor processDescriptor, BatchEntity entity);
    }

    /// <summary>The running task asks the node for job data through it.</summary>
    [ServiceContract]
    public interface IWcfTaskExecutionRequest
    {
        [OperationContract] bool GetOutputBatches(out List<BatchEntity> batches, ProcessDescriptor processDescriptor, string jobDestinationPath);
        [OperationContract] bool GetFileSets(out List<FileSetEntity> fileSets, ProcessDescriptor processDescriptor, string jobDestinationPath,
            List<Guid> fileSetIDsToSyncFromInputRepository, List<Guid> fileSetIDsToSyncFromOutputRepository);
    }

    public static class ConfigTaskUpdate<TBinding> where TBinding : Binding, new()
    {
        public static Binding GetBinding() { return ServiceConfig.GetBinding<TBinding>(); }
        public static EndpointAddress GetEndpointAddress(HostInfo host) { return ServiceConfig.GetAddress<TBinding>(host, 0, "Coordinator"); }
    }

    public static class ConfigTaskProcessing<TBinding> where TBinding : Binding, new()
    {
        public static Binding GetBinding() { return ServiceConfig.GetBinding<TBinding>(); }
        public static EndpointAddress GetEndpointAddress(HostInfo host) { return ServiceConfig.GetAddress<TBinding>(host, 0, typeof(IWcfTaskProcessing)); }
    }

    /// <summary>
    /// Feedback and request share one address and one binding instance: Mono opens one TCP listener per listen address.
    /// </summary>
    public static class ConfigTaskExecutionFeedback
    {
        internal static readonly Binding TaskExecutionBinding = ServiceConfig.GetBinding<NetTcpBinding>();

        public static Binding GetBinding() { return TaskExecutionBinding; }
        public static EndpointAddress GetEndpointAddress(HostInfo host, string suffix) { return ServiceConfig.GetAddress<NetTcpBinding>(host, 3, "TaskExecution" + suffix); }
    }

    public static class ConfigTaskExecutionRequest
    {
        public static Binding GetBinding() { return ConfigTaskExecutionFeedback.TaskExecutionBinding; }
        public static EndpointAddress GetEndpointAddress(HostInfo host, string suffix) { return ServiceConfig.GetAddress<NetTcpBinding>(host, 3, "TaskExecution" + suffix); }
    }

    internal class ProxyTaskResult : IProxyTaskResult
    {
        public bool HasError { get { return HasCommError || Result.ResultValue != TaskUpdateResult.Ok; } }
        public bool HasCommError { get { return CommunicationError != CommunicationError.NoError; } }
        public CommunicationError CommunicationError { get; set; }
        public TaskUpdateResultData Result { get; set; }
    }

    internal class ProxyTaskProcess : WcfProxy<IWcfTaskUpdate>, IProxyTaskProcess
    {
        public ProxyTaskProcess(Binding binding, EndpointAddress address) : base(binding, address) { }

        public void SetExecutionProgress(ProcessDescriptor processDescriptor, ExecutionProgress progress)
        {
            Call(channel => channel.SetExecutionProgress(processDescriptor, progress));
        }

        public IProxyTaskResult CommitOutputFileSets(ProcessDescriptor processDescriptor, List<FileSetEntity> entities, Guid batchId)
        {
            return Call(channel => channel.CommitOutputFileSets(processDescriptor, entities, batchId));
        }

        public IProxyTaskResult CommitOutputBatches(ProcessDescriptor processDescriptor, List<BatchEntity> entities)
        {
            return Call(channel => channel.CommitOutputBatches(processDescriptor, entities));
        }

        public IProxyTaskResult SetFinished(ProcessDescriptor processDescriptor, ExecutionResult result, MessageContext context)
        {
            return Call(channel => channel.SetFinished(processDescriptor, result, context));
        }

        public IProxyTaskResult IsTaskStillAssigned(ProcessDescriptor processDescriptor, MessageContext context)
        {
            return Call(channel => channel.IsTaskStillAssigned(processDescriptor, context));
        }

        private IProxyTaskResult Call(Func<IWcfTaskUpdate, TaskUpdateResultData> operation)
        {
            string error;
            TaskUpdateResultData data = Invoke(operation, out error);
            if (error == null)
                return new ProxyTaskResult { Result = data };
            return new ProxyTaskResult
            {
                CommunicationError = CommunicationError.ConnectionFailed,
                Result = new TaskUpdateResultData { ResultValue = TaskUpdateResult.UnexpectedError, ErrorMessage = error }
            };
        }
    }
}
