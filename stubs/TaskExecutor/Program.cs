// Stand-in for the UltraMap task-executor process: runs one task plug-in's Execute outside the node.
// Usage: TaskExecutor.exe <task parameter file> <task status file>
// Reads TaskExecutorProcessParams, runs the plug-in found by its id beside this program, writes TaskExecutionResult
// to the status file and exits 0; exits 1 when it cannot read the task or write the result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Helper;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.TaskPlugin;
using Microsoft.UltraCam.UltraMap.Framework.Environment;

namespace Microsoft.UltraCam.UltraMap.Framework.TaskExecutor
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            TaskExecutorProcessParams processParams;
            TaskDefinition definition;
            try
            {
                using (var stream = File.OpenRead(args[0]))
                    processParams = (TaskExecutorProcessParams)new DataContractSerializer(typeof(TaskExecutorProcessParams)).ReadObject(stream);
                Tracer.SetTraceLevel((TraceLevel)processParams.TaskParameters.TraceLevel);

                IEnumerable<ValuePair<TaskPlugInInfo, bool>> plugIns;
                GpuEnvironment gpuEnvironment;
                TaskCheckHelper.IsGpuProcessingSupported(out plugIns, out gpuEnvironment);
                TaskPlugInInfo plugIn = plugIns.Select(p => p.Value1).First(p => p.Id == processParams.TaskParameters.TypeGuid);
                definition = TaskDefinition.Deserialize(processParams.TaskParameters, plugIn.Type);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot read the task: " + ex);
                return 1;
            }

            var result = new TaskExecutionResult();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                Tracer.Info("Executing task " + processParams.ProcessIdentifier.Task.GlobalId + " (" + definition.GetType().Name + ").");
                TaskResult taskResult = definition.Execute(processParams.ProcessIdentifier);
                result.ExitCode = taskResult.ExitCode;
                result.CustomExitCode = taskResult.CustomExitCode;
                result.ProcessLog = taskResult.ProcessLog;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                result.ExitCode = TaskReturnCode.UnhandledException;
                result.ProcessLog.AddError("Unhandled exception in the task: " + ex.Message);
            }
            result.DurationExecutionStep = watch.Elapsed;
            result.PeakWorkingDirectorySize = new DirectoryInfo(definition.WorkingDirectory).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            result.StepMoveFiles.Finished = true;

            try
            {
                using (var stream = File.Create(args[1]))
                    new DataContractSerializer(typeof(TaskExecutionResult)).WriteObject(stream, result);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot write the task result: " + ex);
                return 1;
            }
            return 0;
        }
    }
}
