/*
 * Keeps one ExecutionStep per stage type and times each step against one shared start timestamp.
 * SetStarted records that timestamp, and SetFinished or SetSkipped then measure the elapsed time
 * from it. Call SetStarted before closing each step; otherwise the duration is measured from the
 * default DateTime value.
 */
using System;
using System.Collections.Generic;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Data;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    internal class ExecutionStepHelper
    {
        #region Enums
        public enum ExecutionStepType
        {
            Initialize,
            PreExecute,
            Execute,
            PostExecute,
            MoveResult,
        }
        #endregion Enums

        #region Fields
        private Dictionary<ExecutionStepType, ExecutionStep> m_ExecutionSteps;
        private DateTime m_ExecutionStepStart;
        #endregion Fields

        #region Construction
        internal ExecutionStepHelper()
        {
            m_ExecutionSteps = new Dictionary<ExecutionStepType, ExecutionStep>();
        }
        #endregion Construction

        #region Methods
        internal void SetStarted()
        {
            m_ExecutionStepStart = DateTime.Now;
        }
        internal void SetFinished(ExecutionStep step)
        {
            // A positive duration already on the step is kept. Only an unset or zero duration is
            // measured from the last SetStarted call.
            if (step.Duration.Ticks <= 0)
            {
                step.Duration = DateTime.Now.Subtract(m_ExecutionStepStart);
            }

            step.Finished = true;
        }
        internal void SetSkipped(ExecutionStep step, bool addDuration)
        {
            // Without addDuration, the skipped step keeps whatever duration it already had.
            if (addDuration)
            {
                step.Duration = DateTime.Now.Subtract(m_ExecutionStepStart);
            }

            step.Skipped = true;
        }
        public void AddExecutionStep(ExecutionStepType type, ExecutionStep step)
        {
            // Indexer assignment replaces a step already stored under the same type instead of
            // throwing on the duplicate key.
            m_ExecutionSteps[type] = step;
        }

        public ExecutionStep GetExecutionStep(ExecutionStepType stepType)
        {
            ExecutionStep step = null;
            // TryGetValue leaves step null when no step was added for this type, so callers get
            // null rather than an exception.
            m_ExecutionSteps.TryGetValue(stepType, out step);

            return step;
        }
        #endregion Methods
    }
}
