/*
 * Runs one task's work method on its own managed thread, guarded by two one-shot timers: a
 * watchdog set to the task's maximum execution time, and an ownership check that asks the
 * dispatcher every five minutes whether this node still owns the task. Either timer, or
 * StopProcessing, leads to Abort, which marks the task cancelled, gives the thread a minute to
 * stop by itself and then aborts it. DoWork turns an abort or an unexpected exception into a
 * single failed execution step, stops both timers and calls the after-finished delegate.
 * m_SyncRoot guards the disposed flag, the timers, the thread reference and the parameters shared
 * by these threads.
 */
using System.Threading;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Jobs.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    internal class WorkerThreadContainer : IDisposable
    {
        /// <summary>
        /// Signature of the task body; DoWork calls it on the worker thread with the same
        /// parameters object that Start passes to the thread.
        /// </summary>
        internal delegate void WorkerThreadMethod(WorkerThreadParameters parameters);

        /// <summary>
        /// Called from DoWork's finally block after the work method returns, throws or is aborted,
        /// so it sees the final ProcessTaskResult.
        /// </summary>
        internal delegate void AfterFinished(WorkerThreadParameters parameters);

        /// <summary>
        /// Delegate shape for a file move that reports progress through bytesMoved.
        /// </summary>
        internal delegate void MoveFile(out ValuePair<double, double> bytesMoved, string src, string dst,
            WorkerThreadParameters threadParams, ExecutionStep executionStep);

        // Constants
        private readonly Object SENDER = "WORKERTHREADCONTAINER";

        /// <summary>
        /// Checked under m_SyncRoot by Start, DoWork's cleanup and the ownership callback, so that
        /// none of them touches a timer after Dispose has released it.
        /// </summary>
        private bool m_Disposed;
        /// <summary>
        /// Private lock for the thread reference, the timers, the parameters and m_Disposed. Timer
        /// callbacks and Abort run on other threads and use it too.
        /// </summary>
        private readonly Object m_SyncRoot;

        // Parameters for the managed thread function
        private Thread m_Thread;

        // Timer to prenvent deadlocks while task processing, timeout observing
        private System.Threading.Timer m_WatchDogTimer;

        // Timer to periodically check task process ownership against dispatcher. (Might be required if tasks "slip away" from dispatcher internal queues.)
        private System.Threading.Timer m_TaskOwnerShipCheckTimer;

        // Thread method parameters
        private WorkerThreadParameters m_WorkerThreadParameters;

        // Thread method which will be invoked when creating the managed thread
        private WorkerThreadMethod m_MethodToExecute;

        // AfterFinisehd WOrkerThreadmethod
        private AfterFinished m_MethodAfterFinished;

        /// <summary>
        /// Asks the dispatcher about ownership. It returns a result whose HasError, HasCommError
        /// and Result.ResultValue decide whether the task goes on.
        /// </summary>
        private Func<WorkerThreadParameters, IProxyTaskResult> m_CheckTaskOwnerShipDelegate;

        internal WorkerThreadContainer(ProcessDescriptor processIdentifier, TaskParams taskParams,
            WorkerThreadMethod workMethod, AfterFinished afterFinishedMethod, Func<WorkerThreadParameters, IProxyTaskResult> checkTaskOwnership,
            MessageContext context)
        {
            // Both timers start disarmed (Infinite due time), so nothing fires until Start arms
            // them.
            m_SyncRoot = new object();
            m_MethodToExecute = workMethod;
            m_MethodAfterFinished = afterFinishedMethod;
            m_WorkerThreadParameters = new WorkerThreadParameters(processIdentifier, taskParams, context);

            // The thread is created but not started. Start launches it, and Abort may clear it
            // beforehand, in which case the work never runs.
            m_Thread = new Thread(DoWork);

            m_WatchDogTimer = new Timer(WatchDogTimerExpired, null, System.Threading.Timeout.Infinite,
                System.Threading.Timeout.Infinite);

            // Task ownership check
            m_TaskOwnerShipCheckTimer = new Timer(CheckTaskOwnerShipTimerElapsed, null, System.Threading.Timeout.Infinite,
                System.Threading.Timeout.Infinite);

            m_CheckTaskOwnerShipDelegate = checkTaskOwnership;
        }

        /// <summary>
        /// Called periodically to double-check in with dispatcher whether node is owning the task, or dispatcher... 
        /// This is done to avoid node holding onto the task after it has been redispatched if for some reason the 
        /// communication was lost. **NOTE: currenlty this is not detailed enough to fully resolve issues with the task redispatch.
        /// </summary>
        /// <param name="obj"></param>
        private void CheckTaskOwnerShipTimerElapsed(object obj)
        {
            // Runs on a timer thread, so every exception is caught and logged here rather than
            // left to escape the callback.
            try
            {
                Tracer.Verbose(LogHelper.CreateLogMessage(m_WorkerThreadParameters.Context, "Periodically task process ownership check."));

                bool ownerShipOk = false;
                lock (m_SyncRoot)
                {
                    // Dispose sets this flag under the same lock, so a callback that was already
                    // queued returns here instead of re-arming a timer that is being disposed.
                    if (m_Disposed)
                        return;

                    // Any error makes this false, a communication failure included, so a lost
                    // connection to the dispatcher also aborts the task.
                    ownerShipOk = CheckTaskOwnerShipInternal();

                    // Re-arms as a one-shot 5-minute (300000 ms) timer only after a successful
                    // check. The next check therefore starts only after this one has ended.
                    if (ownerShipOk)
                        m_TaskOwnerShipCheckTimer.Change(5 * 60 * 1000, System.Threading.Timeout.Infinite);
                }

                // Take measurements, **Note we should avoid abortion if tasks are in process of copying data ...
                if (!ownerShipOk)
                {
                    // Kill the thread task
                    new Action(()=>
                    {
                        // Abort can block for over a minute while it joins the thread. Invoking it
                        // asynchronously lets this timer callback return, which the wait in
                        // Dispose depends on.
                        try
                        {
                        Abort(false, true, new TimeSpan(0, 1, 0));
                        }
                        catch (Exception ex)
                        {
                        Tracer.Error(ex, "Unexpected exception during task abort due to lost task ownership.");
                        }
                    }).BeginInvoke(null, null);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected exception during task ownership check.");
            }
        }


        internal bool CheckTaskOwnerShipInternal()
        {
            try
            {
                Tracer.Verbose(LogHelper.CreateLogMessage(m_WorkerThreadParameters.Context, "Request to check task process ownership."));

                // If the delegate throws or returns null, the catch below logs it and the method
                // returns false, so the task counts as no longer owned.
                IProxyTaskResult result = m_CheckTaskOwnerShipDelegate(m_WorkerThreadParameters);
                if (result.HasError)
                {
                    string msg = string.Empty;
                    // The message is chosen in priority order. Cancellation wins over a
                    // communication error, and that wins over an explicit OwnershipLost answer.
                    if (m_WorkerThreadParameters.TaskParams.Cancelled)
                    {
                        msg = "Task execution has been canceled.";
                    }
                    else if (result.HasCommError)
                    {
                        msg = "Failed to double check task process ownership due to communication problems.";
                    }
                    else if (result.Result.ResultValue == TaskUpdateResult.OwnershipLost)
                    {
                        // The dispatcher gave the task to another node, so this flag stops the
                        // node from sending a state update for it.
                        m_WorkerThreadParameters.UpdateTaskStateRequired = false;
                        msg = "Task process ownership lost. The task seems to be dispatched to another node.";
                    }
                    else
                    {
                        msg = "Failed to double check task process ownership due to an unexpected problem.";
                    }

                    Tracer.Verbose(LogHelper.CreateLogMessage(m_WorkerThreadParameters.Context, msg));
                }
                // The message above only affects the log; the caller sees only this flag.
                return !result.HasError;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected exception while checking task ownership.");
            }
            return false;
        }

        ~WorkerThreadContainer()
        {
            // Finalizer path: no managed objects are touched; it only marks the instance disposed.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Makes Dispose idempotent. Later calls, and calls after the finalizer has run, do
            // nothing.
            if (!m_Disposed)
            {
                if (disposing)
                {
                    lock (m_SyncRoot)
                    {
                        // a pending ownership check returns once it has the lock
                        m_Disposed = true;

                        // dispose of timers
                        if (m_TaskOwnerShipCheckTimer != null)
                        {
                            // Stops future ticks before disposing. Dispose(WaitHandle) then
                            // signals the handle once any running callback has completed.
                            m_TaskOwnerShipCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            using (AutoResetEvent waitHandle = new AutoResetEvent(false))
                            {
                                m_TaskOwnerShipCheckTimer.Dispose(waitHandle);
                                // the ownership check takes the lock: wait for it with the lock released
                                Monitor.Exit(m_SyncRoot);
                                // The lock is released while waiting, because a running ownership
                                // callback blocks on m_SyncRoot. Waiting with the lock held would
                                // deadlock. The finally re-takes the lock even if the wait throws.
                                try { waitHandle.WaitOne(); }
                                finally { Monitor.Enter(m_SyncRoot); }
                                m_TaskOwnerShipCheckTimer = null;
                            }
                        }
                        if (m_WatchDogTimer != null)
                        {
                            m_WatchDogTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            using (AutoResetEvent waitHandle = new AutoResetEvent(false))
                            {
                                m_WatchDogTimer.Dispose(waitHandle);
                                // The watchdog callback only queues work with Task.Run and never
                                // takes m_SyncRoot, so it is safe to wait here with the lock held.
                                waitHandle.WaitOne();
                                m_WatchDogTimer = null;
                            }
                        }

                        // check if we need to dump the task data
                        if (m_WorkerThreadParameters != null && m_WorkerThreadParameters.TaskParams != null && m_WorkerThreadParameters.TaskParams.SerializedDefinition != null)
                        {
                            // Releases the serialized task definition held by the shared
                            // TaskParams, which may be much larger than the rest of the
                            // parameters.
                            m_WorkerThreadParameters.TaskParams.SerializedDefinition = null;
                        }

                        // From here on Parameters returns null, and Abort returns at once because
                        // its null check fails. Dispose does not stop a thread that is still
                        // running.
                        m_WorkerThreadParameters = null;
                        m_Thread = null;
                    }
                }

                // Free unmanaged recources here
                m_Disposed = true;
            }
        }

        // Getter to allow access to handling parameters from outside
        public WorkerThreadParameters Parameters
        {
            // Returns the live object that the worker thread mutates, not a snapshot. It is null
            // after Dispose.
            get { return m_WorkerThreadParameters; }
        }

        #region Managed Thread

        public void Start()
        {
            lock (m_SyncRoot)
            {
                // Start after Dispose is a no-op; the timers are already null at that point.
                if (m_Disposed) return;

                // Start the watchdog
                // Kill the process if it runs longer then allowed
                m_WatchDogTimer.Change(m_WorkerThreadParameters.TaskParams.MaxExecutionTimeInSec * 1000L, System.Threading.Timeout.Infinite);

                // start the task ownership check timer
                m_TaskOwnerShipCheckTimer.Change(5 * 60 * 1000, System.Threading.Timeout.Infinite);

                // Null if Abort ran before Start. Thread.Start is not guarded against a second
                // call, so Start should be called only once.
                if (m_Thread != null)
                    m_Thread.Start(m_WorkerThreadParameters);
            }
        }

        public void StopProcessing()
        {
            // Neither timeout nor ownership loss is flagged, so DoWork records the generic
            // thread-aborted error.
            Abort(false, false, new TimeSpan(0, 1, 0));
        }
        #endregion

        private void WatchDogTimerExpired(object associatedThreadId)
        {
            // Abort joins the thread for up to a minute, so it runs on the thread pool rather than
            // on the timer thread.
            Task.Run(()=>
            {
                try
                {
                    // Flags the abort as a timeout, and DoWork then adds the limit to the failure
                    // message.
                    Abort(true, false, new TimeSpan(0, 1, 0));
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "Unexpected exception while cleaning-up worker thread after task execution reached its max. allowed execution time.");
                }
            });
        }

        private void DoWork(object param)
        {
            // Start passes m_WorkerThreadParameters, so this is the same object Abort sets its
            // flags on.
            WorkerThreadParameters parameters = param as WorkerThreadParameters;
            try
            {
                // Perform the provided method
                m_MethodToExecute(parameters);
            }
            catch (ThreadAbortException ex)
            {
                ///////////////////////////////////////////
                // Clean up execution results and  add new error message
				var tmpFinalizeStep = new ExecutionStep();
				// The step list is replaced, not appended to. Earlier steps are cleared so the
				// result holds only this finalize step with the abort reason.
				tmpFinalizeStep.Description = "Thread has been aborted.";
                tmpFinalizeStep.Finished = true;
                
                parameters.ProcessTaskResult.ApplyExitCode(TaskReturnCode.TaskError);
                parameters.ProcessTaskResult.Steps.Clear();
                parameters.ProcessTaskResult.Steps.Add(tmpFinalizeStep);

                StringBuilder abortReason = new StringBuilder();
                abortReason.Append("Task aborted.");

                // Only one reason is appended. A timeout wins over lost ownership, matching the
                // flags that the first Abort call set.
                if (parameters.TaskTimedOut)
                {
                    abortReason.Append(" Maximal allowed processing time of <");
                    try
                    {
                        // For example, 90061 seconds formats as "1.01:01:01", and 3600 seconds as
                        // "0.01:00:00". FromSeconds throws on values too large for a TimeSpan, and
                        // the catch then appends the raw seconds.
                        TimeSpan timeOut = TimeSpan.FromSeconds(parameters.TaskParams.MaxExecutionTimeInSec);
                        abortReason.Append($"{timeOut.Days.ToString()}.{timeOut.Hours.ToString("D02")}:{timeOut.Minutes.ToString("D02")}:{timeOut.Seconds.ToString("D02")}> reached.");

                    }
                    catch (Exception)
                    {
                        abortReason.Append(parameters.TaskParams.MaxExecutionTimeInSec);
                        abortReason.Append("sec> reached.");
                    }
                }
                else if (parameters.TaskOwnerShipLost)
                {
                    abortReason.Append(" Lost task owner ship.");
                }
                Tracer.Error(SENDER, ex, LogHelper.CreateLogMessage(parameters.Context, Core.Jobs.Logging.LogHelper.CreateInfoLog(abortReason.ToString(), parameters.ProcessIdentifier.Task.JobId, parameters.ProcessIdentifier.Task.TaskId, parameters.TaskParams)));

                // Only adds a system error if ApplyExitCode did not already leave the result in
                // the Failed state. On .NET Framework the abort exception is re-raised when this
                // catch block ends, but the finally still runs.
                if (parameters.ProcessTaskResult.State != TaskState.Failed)
                {
                    if (parameters.TaskTimedOut)
                    {   // This provides us with additional information, ...
                        tmpFinalizeStep.AddSystemError(abortReason.ToString());
                    }
                    else if (parameters.TaskOwnerShipLost)
                    {
                        tmpFinalizeStep.AddSystemError(abortReason.ToString());
                    }
                    else
                    {
                        tmpFinalizeStep.AddSystemError(TaskExecutionEnvironment.Error.ERROR_THREAD_ABORTED);
                    }
                }
            }
            catch (Exception ex)
            {
                ///////////////////////////////////////////
                // Clean up execution results and  add new error message
				var tmpFinalizeStep = new ExecutionStep();
				// Any other exception from the work method also ends the task with a single
				// finished step, using the UnhandledException exit code.
				tmpFinalizeStep.Description = "Unexpected thread exception.";
                tmpFinalizeStep.Finished = true;

                parameters.ProcessTaskResult.ApplyExitCode(TaskReturnCode.UnhandledException);
                parameters.ProcessTaskResult.Steps.Clear();
                parameters.ProcessTaskResult.Steps.Add(tmpFinalizeStep);

                Tracer.Error(SENDER, ex, LogHelper.CreateLogMessage(parameters.Context, "Unexpected exception while starting the worker thread."));

				// Two task errors are recorded: one carrying the exception message and one with
				// the generic exception error.
				tmpFinalizeStep.AddTaskError(ComponentType.UmServer, 
					Framework.Core.Error.ERROR_EXCEPTION.code, ex.Message);

				tmpFinalizeStep.AddTaskError(ComponentType.UmServer, Framework.Core.Error.ERROR_EXCEPTION);
            }
            finally
            {
                // The timers are stopped under the lock and only while not disposed, because
                // Dispose nulls them.
                lock (m_SyncRoot)
                {
                    // Stop the watchdog and periodic task state checks if needed
                    if (!m_Disposed)
                    { 
                        // Stop timers
                        m_WatchDogTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                        m_TaskOwnerShipCheckTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    }
                }

                // Trigger the after finished method
                try
                {
                    // Runs outside the lock, so a slow after-finished handler does not block
                    // Abort, Dispose or the timer callbacks.
                    m_MethodAfterFinished(parameters);
                }
                catch (Exception ex)
                {
                    // Just to make sure we are not getting trouble with an exeption handling
                    Tracer.Error(SENDER, ex, LogHelper.CreateLogMessage(parameters.Context, "Unexpected exception after the task execution finished."));
                }
                finally
                {
                    // Clean up some recources;
                    m_MethodToExecute = null;
                    // Dropping both delegates means this container cannot run its work again after
                    // the thread ends.
                    m_MethodAfterFinished = null;
                }
            }
        }

        /// <summary>
        /// To allow a custom set of timeout process we need to add a timeout parameter.
        /// So we can observe the abortion status of our managed thread if we need to take action.
        /// Just to make sure we do not leak some threads.
        /// </summary>
        private void Abort(bool taskTimeOut, bool ownerShipLost, TimeSpan joinTimeOut)
        {
            // The thread reference is taken under the lock, but the joins below happen outside it,
            // because DoWork's finally needs m_SyncRoot to finish.
            Thread cleanupThread = null;
            lock (m_SyncRoot)
            {
                // Only the first abort takes effect. A cancelled task, or one already disposed
                // (parameters null), returns at once, so the first caller's timeout or ownership
                // flags stay in place.
                if (m_WorkerThreadParameters == null || m_WorkerThreadParameters.TaskParams.Cancelled)
                {
                   return;
                }

                if (m_WorkerThreadParameters != null)
                {
                    m_WorkerThreadParameters.TaskTimedOut = taskTimeOut;
                    m_WorkerThreadParameters.TaskOwnerShipLost = ownerShipLost;
                    // Setting Cancelled lets a work method that polls it stop cooperatively during
                    // the join below before a hard abort.
                    m_WorkerThreadParameters.TaskParams.Cancelled = true;
                }

                cleanupThread = m_Thread;
                // Clearing the field stops a second Abort from joining the same thread, and stops
                // Start from starting it after an early abort.
                m_Thread = null;
            }
            try
            {
                if (cleanupThread != null)
                {
                    // Waits up to joinTimeOut, one minute for every caller here. Thread.Abort has
                    // no effect on a thread that has already finished. The final unbounded Join
                    // waits for DoWork's catch and finally blocks. On a thread that was never
                    // started, the ThreadStateException is swallowed by the empty catch.
                    cleanupThread.Join(joinTimeOut);
                    cleanupThread.Abort();
                    cleanupThread.Join();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
