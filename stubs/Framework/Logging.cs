// Stand-in for the UltraMap framework: message contexts and the log-text helpers (Core.Logging, Core.Jobs.Logging, Resources).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Logging
{
    /// <summary>
    /// Names the operation a log line belongs to: its context, an id, and the context it was started from.
    /// </summary>
    [DataContract]
    public class MessageContext
    {
        public MessageContext(string context) : this(context, null, null) { }
        public MessageContext(string context, string id) : this(context, id, null) { }

        public MessageContext(string context, string id, MessageContext parent)
        {
            Context = context;
            Id = id;
            Parent = parent;
        }

        [DataMember] public string Context { get; private set; }
        [DataMember] public string Id { get; private set; }
        [DataMember] public MessageContext Parent { get; private set; }

        public override string ToString()
        {
            string own = string.IsNullOrEmpty(Id) ? Context : Context + ":" + Id;
            return Parent == null ? own : Parent + "/" + own;
        }
    }

    public static class MessageContextHelper
    {
        public static string GetMessage(MessageContext context, string message)
        {
            return "[" + context + "] " + message;
        }
    }

    public static class LogHelper
    {
        public static string CreateLogMessage(MessageContext context, string message)
        {
            return MessageContextHelper.GetMessage(context, message);
        }

        public static string CreateOutMessageInfo(MessageContext context, string message)
        {
            return "OUT " + CreateLogMessage(context, message);
        }

        public static string CreateInMessageInfo(string context, string message)
        {
            return CreateInMessageInfo(new MessageContext(context), message);
        }

        public static string CreateInMessageInfo(MessageContext context, string message)
        {
            return "IN " + CreateLogMessage(context, message);
        }

        public static TraceMessage CreateTraceMessage(MessageContext context, string message, List<StatusItem> details, TraceLevel level)
        {
            TraceMessage traceMessage = TraceMessageCreator.CreateTraceMessage();
            traceMessage.Message = TraceMessageCreator.CreateTraceMessageItem(level, null, CreateLogMessage(context, message));
            foreach (StatusItem item in details)
                traceMessage.AddDetailMessage(TraceMessageCreator.CreateTraceMessageItem(level, null, item.Level + ": " + item.Message));
            return traceMessage;
        }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Logging
{
    public static class LogHelper
    {
        public static string CreateInfoLog(string message, int jobId, int taskId, TaskParams task)
        {
            return message + " " + CreateInfoLog(jobId, taskId, task);
        }

        public static string CreateInfoLog(string message, int jobId, int taskId)
        {
            return message + " " + CreateInfoLog(jobId, taskId);
        }

        public static string CreateInfoLog(int jobId, int taskId, TaskParams task)
        {
            if (task == null)
                return "(job_id=<" + jobId + "> task_id=<" + taskId + "> task=<n.a.>)";

            return "(job_id=<" + jobId + "> task_id=<" + taskId + "> plugin_id=<" + task.TypeGuid + "> mode=<" + task.ExecutionMode
                + "> target_dir=<" + task.TargetDir + "> max_execution_time=<" + task.MaxExecutionTimeInSec + "s>)";
        }

        public static string CreateInfoLog(int jobId, int taskId)
        {
            return "(job_id=<" + jobId + "> task_id=<" + taskId + ">)";
        }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Resources
{
    /// <summary>A resource directory with an id that stays the same for the same resource.</summary>
    public interface IPath
    {
        Guid Id { get; }
        string FullPath { get; }
    }

    /// <summary>A single resource file: FullPath is its directory.</summary>
    public interface IFilePath : IPath
    {
        string FilePath { get; }
        string FileName { get; }
    }

    public static class LogHelper
    {
        public static string CreateLogInfo(string message, Guid id)
        {
            return message + " (resource_id=<" + id + ">)";
        }
    }
}
