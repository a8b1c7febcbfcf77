// Stand-in task plug-in: counts the lines, words and characters of each input file into a result file, using a
// resource directory through the node's resource cache, and exercises the node's feedback and request services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.CommonCore;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin;
using Microsoft.UltraCam.UltraMap.Framework.Resources;

namespace Microsoft.UltraCam.UltraMap.Framework.SampleTask
{
    [DataContract]
    [Guid("5b3c8f2e-2d1a-4a8e-9c61-7f0e4d2b9a10")]
    public class SampleTask : TaskDefinition
    {
        /// <summary>The resource directory; its id is derived from its full path.</summary>
        private class ResourcePath : IPath
        {
            public ResourcePath(string directory)
            {
                FullPath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
                using (var md5 = MD5.Create())
                    Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(FullPath)));
            }

            public Guid Id { get; private set; }
            public string FullPath { get; private set; }
        }

        [DataMember] public string InputDirectory { get; set; }
        [DataMember] public string ResourceDirectory { get; set; }
        /// <summary>Seconds the task keeps running after its results are computed.</summary>
        [DataMember] public int RunSeconds { get; set; }
        /// <summary>The resource directory as PreExecute got it from the cache.</summary>
        [DataMember] public string CachedResourceDirectory { get; set; }

        public override TaskResult PreExecute(ICache cache)
        {
            var log = new Status();
            string path;
            CacheResult result = cache.GetResource(this, new ResourcePath(ResourceDirectory), VerifyResource, out path);
            if (result == CacheResult.NotAvailable)
            {
                log.AddError("The resource directory <" + ResourceDirectory + "> is not available.");
                return new TaskResult(TaskReturnCode.TaskError, 1, log);
            }

            CachedResourceDirectory = path;
            log.AddDebugInfo("Resource <" + ResourceDirectory + "> used from <" + path + "> (" + result + ").");
            return new TaskResult(TaskReturnCode.OK, 0, log);
        }

        public override TaskResult PostExecute(ICache cache)
        {
            cache.ReleaseResource(this, new ResourcePath(ResourceDirectory));
            var log = new Status();
            log.AddDebugInfo("Resource <" + ResourceDirectory + "> released.");
            return new TaskResult(TaskReturnCode.OK, 0, log);
        }

        public override TaskResult Execute(ProcessDescriptor processIdentifier)
        {
            var log = new Status();
            if (!Directory.Exists(InputDirectory))
            {
                log.AddError("The input directory <" + InputDirectory + "> does not exist.");
                return new TaskResult(TaskReturnCode.TaskError, 2, log);
            }

            string resource = DescribeDirectory(CachedResourceDirectory);
            string[] inputs = Directory.GetFiles(InputDirectory).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            var resultNames = new List<string>();
            for (int i = 0; i < inputs.Length; i++)
            {
                string text = File.ReadAllText(inputs[i]);
                string resultName = Path.GetFileName(inputs[i]) + ".result";
                File.WriteAllText(Path.Combine(ResultDirectory, resultName), string.Format("input=<{0}> lines=<{1}> words=<{2}> characters=<{3}> resource=<{4}>\n",
                    Path.GetFileName(inputs[i]), text.Split('\n').Count(l => l.Length > 0),
                    text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length, text.Length, resource));
                resultNames.Add(resultName);
                var progress = new ExecutionProgress(100.0 * (i + 1) / inputs.Length, "Processed " + Path.GetFileName(inputs[i]));
                Feedback(node => { node.SetExecutionProgress(processIdentifier, progress); return true; });
                log.AddDebugInfo("Computed " + resultName + ".");
            }
            for (int second = 0; second < RunSeconds; second++)
                Thread.Sleep(1000);

            if (resultNames.Count > 0)
            {
                var action = new FileAction(Path.Combine(ResultDirectory, resultNames[0]), Path.Combine("fileaction", resultNames[0]), CopyAction.Copy);
                TaskFeedbackFileActionResult copy = Feedback(node => node.ProcessFileAction(processIdentifier, action));
                Report(log, "File action", copy.Result == TaskFeedbackFileActionResult.TaskFeedbackResult.Succeeded, copy.Status.ToString());
            }

            var fileSet = new FileSetEntity(Guid.NewGuid(), TargetDir, resultNames);
            var batch = new BatchEntity(Guid.NewGuid(), processIdentifier.Task.JobId, new[] { fileSet.Id });
            TaskUpdateResultData commit = Feedback(node => node.CommitOutputFileSets(processIdentifier, new List<FileSetEntity> { fileSet }, batch.Id));
            Report(log, "Commit of file set " + fileSet.Id, commit.ResultValue == TaskUpdateResult.Ok, commit.ErrorMessage);
            commit = Feedback(node => node.CommitBatch(processIdentifier, batch));
            Report(log, "Commit of batch " + batch.Id, commit.ResultValue == TaskUpdateResult.Ok, commit.ErrorMessage);

            List<FileSetEntity> fileSets = null;
            Report(log, "GetFileSets", Request(node => node.GetFileSets(out fileSets, processIdentifier, TargetDir, null, new List<Guid> { fileSet.Id })), null);
            foreach (FileSetEntity set in fileSets)
                log.AddDebugInfo("File set " + set.Id + " root=<" + set.RootPath + "> files=<" + string.Join(",", set.FileNames) + ">");
            List<BatchEntity> batches = null;
            Report(log, "GetOutputBatches", Request(node => node.GetOutputBatches(out batches, processIdentifier, TargetDir)), null);
            foreach (BatchEntity entity in batches)
                log.AddDebugInfo("Batch " + entity.Id + " job=<" + entity.JobId + "> file_sets=<" + string.Join(",", entity.FileSetIds) + ">");

            File.WriteAllLines(Path.Combine(LoggingDirectory, "task_" + processIdentifier.Task.GlobalId + ".log"),
                log.StatusList.Select(item => item.Level + " " + item.Message));
            return new TaskResult(log.HasError() ? TaskReturnCode.TaskError : TaskReturnCode.OK, log.HasError() ? 3 : 0, log);
        }

        private static TResult Feedback<TResult>(Func<IWcfTaskExecutionFeedback, TResult> operation)
        {
            return Call(ConfigTaskExecutionFeedback.GetBinding(), ConfigTaskExecutionFeedback.GetEndpointAddress(Node, ""), operation);
        }

        private static TResult Request<TResult>(Func<IWcfTaskExecutionRequest, TResult> operation)
        {
            return Call(ConfigTaskExecutionRequest.GetBinding(), ConfigTaskExecutionRequest.GetEndpointAddress(Node, ""), operation);
        }

        private static HostInfo Node { get { return new HostInfo(Dns.GetHostName(), UmfConfiguration.NodeSvcPortNumber); } }

        /// <summary>
        /// One channel per call: Mono serves one session of the node's task execution host at a time. A call whose
        /// connection Mono's transport resets is made once more (the node's operations may be repeated).
        /// </summary>
        private static TResult Call<TContract, TResult>(Binding binding, EndpointAddress address, Func<TContract, TResult> operation)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return ServiceConfig.Call(binding, address, operation);
                }
                catch (Exception ex) when (ex is CommunicationException || ex is IOException)
                {
                    if (attempt == 2)
                        throw;
                    Tracer.Warning("Call to the node failed, once more: " + ex.Message);
                }
            }
        }

        private static void Report(Status log, string operation, bool succeeded, string details)
        {
            if (succeeded)
                log.AddDebugInfo(operation + " succeeded.");
            else
                log.AddError(operation + " failed: " + details);
        }

        private static string DescribeDirectory(string directory)
        {
            FileInfo[] files = new DirectoryInfo(directory).GetFiles("*", SearchOption.AllDirectories);
            return files.Length + " files, " + files.Sum(f => f.Length) + " bytes";
        }

        /// <summary>The cached copy holds the same files, of the same sizes, as the resource directory.</summary>
        private bool VerifyResource(string path, Status status)
        {
            var original = new DirectoryInfo(ResourceDirectory).GetFiles("*", SearchOption.AllDirectories)
                .Select(f => f.FullName.Substring(ResourceDirectory.TrimEnd(Path.DirectorySeparatorChar).Length) + ":" + f.Length).OrderBy(n => n);
            var cached = new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories)
                .Select(f => f.FullName.Substring(path.TrimEnd(Path.DirectorySeparatorChar).Length) + ":" + f.Length).OrderBy(n => n);
            if (original.SequenceEqual(cached))
                return true;
            status.AddError("The cached copy <" + path + "> differs from <" + ResourceDirectory + ">.");
            return false;
        }
    }
}
