// Stand-in for the UltraMap framework: the data of task processing (Core.Processing.Data) and the error codes (Core).
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.UltraCam.Core.Managed;

namespace Microsoft.UltraCam.UltraMap.Framework.Core
{
    /// <summary>An error code with its text.</summary>
    public class ErrorCode
    {
        public ErrorCode(int code, string message)
        {
            this.code = code;
            this.message = message;
        }

        public readonly int code;
        public readonly string message;

        public override string ToString() { return message + " (error_code=<" + code + ">)"; }
    }

    public static class Error
    {
        public static ErrorCode ERROR_EXCEPTION { get; } = new ErrorCode(100, "Unexpected exception.");
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data
{
    public enum CopyAction { Copy, Move }

    /// <summary>Exit codes combine: OK only when no step failed.</summary>
    [Flags]
    public enum TaskReturnCode { OK = 0, TaskError = 1, SystemError = 2, UnhandledException = 4 }

    public enum TaskState { Initialising, Finished, Failed }

    public enum ComponentType { UmServer, TaskProcessHost }

    public enum TaskExecutionMode { Cpu, Gpu }

    public enum TaskUpdateResult { Ok, OwnershipLost, InvalidProcessId, UnexpectedError }

    [DataContract]
    public class ExecutionStep
    {
        private Status m_Log = new Status();

        [DataMember] public string Description { get; set; }
        [DataMember] public TimeSpan Duration { get; set; }
        [DataMember] public bool Finished { get; set; }
        [DataMember] public bool Skipped { get; set; }
        [DataMember] public bool Required { get; set; }
        [DataMember] public TaskReturnCode ExitCode { get; set; }
        [DataMember] public int CustomExitCode { get; set; }
        [DataMember] public long? PeakMemoryUsage { get; set; }
        [DataMember] public long PeakWorkingDirectoryUsage { get; set; }

        [DataMember]
        public Status Log
        {
            get { return m_Log ?? (m_Log = new Status()); }
            set { m_Log = value ?? new Status(); }
        }

        public bool HasError { get { return ExitCode != TaskReturnCode.OK; } }

        public void AddSystemError(string message)
        {
            Log.AddError(message);
            ExitCode |= TaskReturnCode.SystemError;
        }

        public void AddSystemError(Status status)
        {
            Log.Add(status);
            ExitCode |= TaskReturnCode.SystemError;
        }

        public void AddSystemError(ErrorCode error)
        {
            AddSystemError(error.ToString());
            CustomExitCode = error.code;
        }

        /// <summary>Adds the items of the status as warnings: the step does not fail by them.</summary>
        public void AddSystemWarning(Status status)
        {
            foreach (StatusItem item in status.StatusList)
                Log.AddWarning(item.Message);
        }

        public void AddTaskError(ComponentType component, int code, string message)
        {
            Log.AddError(component + ": " + message + " (error_code=<" + code + ">)");
            CustomExitCode = code;
            ExitCode |= TaskReturnCode.TaskError;
        }

        public void AddTaskError(ComponentType component, ErrorCode error)
        {
            AddTaskError(component, error.code, error.message);
        }
    }

    [DataContract]
    public class ExecutionResult
    {
        [DataMember] private List<ExecutionStep> m_Steps = new List<ExecutionStep>();

        [DataMember] public TaskReturnCode ExitCode { get; set; }
        [DataMember] public TaskState State { get; set; }

        public List<ExecutionStep> Steps { get { return m_Steps ?? (m_Steps = new List<ExecutionStep>()); } }

        public bool IsOk { get { return ExitCode == TaskReturnCode.OK; } }

        public void ApplyExitCode(TaskReturnCode exitCode) { ExitCode |= exitCode; }

        public void AddExecutionStep(ExecutionStep step) { Steps.Add(step); }

        public ExecutionStep AddExecutionStep(string name)
        {
            var step = new ExecutionStep { Description = name };
            Steps.Add(step);
            return step;
        }
    }

    [DataContract]
    public class TaskDescriptor
    {
        public TaskDescriptor(int jobId, int taskId)
        {
            JobId = jobId;
            TaskId = taskId;
        }

        [DataMember] public int JobId { get; private set; }
        [DataMember] public int TaskId { get; private set; }

        public string GlobalId { get { return JobId + "_" + TaskId; } }
    }

    [DataContract]
    public class ProcessDescriptor
    {
        public ProcessDescriptor(TaskDescriptor task) { Task = task; }

        [DataMember] public TaskDescriptor Task { get; private set; }
    }

    [DataContract]
    public class TaskParams
    {
        private volatile bool m_Cancelled;

        [DataMember] public Guid TypeGuid { get; set; }
        [DataMember] public TaskExecutionMode ExecutionMode { get; set; }
        [DataMember] public string WorkingDir { get; set; }
        [DataMember] public int TraceLevel { get; set; }
        [DataMember] public string TargetDir { get; set; }
        [DataMember] public string SerializedDefinition { get; set; }
        [DataMember] public int MaxExecutionTimeInSec { get; set; }
        [DataMember] public string PipelineName { get; set; }
        [DataMember] public string JobContextName { get; set; }

        [DataMember]
        public bool Cancelled
        {
            get { return m_Cancelled; }
            set { m_Cancelled = value; }
        }
    }

    [DataContract]
    public class FileAction
    {
        public FileAction(string source, string destination, CopyAction copyAction)
        {
            Source = source;
            Destination = destination;
            CopyAction = copyAction;
        }

        [DataMember] public string Source { get; private set; }
        /// <summary>Relative to the task's target directory.</summary>
        [DataMember] public string Destination { get; private set; }
        [DataMember] public CopyAction CopyAction { get; private set; }
    }

    [DataContract]
    public class TaskFeedbackFileActionResult
    {
        public enum TaskFeedbackResult { Succeeded, TaskCanceled, TaskException }

        private Status m_Status = new Status();

        [DataMember] public TaskFeedbackResult Result { get; set; }

        [DataMember]
        public Status Status
        {
            get { return m_Status ?? (m_Status = new Status()); }
            private set { m_Status = value; }
        }
    }

    [DataContract]
    public class ExecutionProgress
    {
        public ExecutionProgress(double percent, string message)
        {
            Percent = percent;
            Message = message;
        }

        [DataMember] public double Percent { get; private set; }
        [DataMember] public string Message { get; private set; }
    }

    [DataContract]
    public class TaskUpdateResultData
    {
        [DataMember] public TaskUpdateResult ResultValue { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
    }

    /// <summary>What the task-executor process writes to the task's status file.</summary>
    [DataContract]
    public class TaskExecutionResult
    {
        private Status m_ProcessLog = new Status();
        private ExecutionStep m_StepMoveFiles = new ExecutionStep { Description = "Move Files" };

        [DataMember] public TaskReturnCode ExitCode { get; set; }
        [DataMember] public int CustomExitCode { get; set; }
        [DataMember] public TimeSpan DurationExecutionStep { get; set; }
        [DataMember] public long PeakWorkingDirectorySize { get; set; }

        [DataMember]
        public Status ProcessLog
        {
            get { return m_ProcessLog ?? (m_ProcessLog = new Status()); }
            set { m_ProcessLog = value; }
        }

        [DataMember]
        public ExecutionStep StepMoveFiles
        {
            get { return m_StepMoveFiles ?? (m_StepMoveFiles = new ExecutionStep { Description = "Move Files" }); }
            set { m_StepMoveFiles = value; }
        }
    }

    /// <summary>What the node writes to the task's parameter file for the task-executor process.</summary>
    [DataContract]
    public class TaskExecutorProcessParams
    {
        [DataMember] public string PipelineName { get; set; }
        [DataMember] public string JobContextName { get; set; }
        [DataMember] public ProcessDescriptor ProcessIdentifier { get; set; }
        [DataMember] public TaskParams TaskParameters { get; set; }
    }
}
