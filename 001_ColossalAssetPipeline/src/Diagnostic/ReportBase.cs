/*
 * Gives every report node thread-safe queues for errors, warnings, severity-tagged messages and
 * child import steps, so several threads can add to one node at once. The virtual counts and flags
 * add each node's own entries to those of its steps, recursing through the step tree; subclasses
 * override them to also include their files, components or entries.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Colossal.AssetPipeline.Diagnostic
{
    public abstract class ReportBase
    {
        private readonly ConcurrentQueue<string> m_Errors;
        private readonly ConcurrentQueue<string> m_Warnings;
        private readonly ConcurrentQueue<(string, Severity)> m_Messages;
        private readonly ConcurrentQueue<Report.ImportStep> m_ImportSteps;

        public IReadOnlyCollection<string> errors => m_Errors;
        public IReadOnlyCollection<string> warnings => m_Warnings;
        public IReadOnlyCollection<(string, Severity)> messages => m_Messages;
        public IReadOnlyCollection<Report.ImportStep> steps => m_ImportSteps;

        public virtual int errorsCount
        {
            get
            {
                // Recursive: a step's errorsCount includes its own child steps, so errors at any
                // depth of the step tree are counted here.
                var count = errors.Count;
                foreach (var step in steps) count += step.errorsCount;
                return count;
            }
        }

        public virtual bool hasErrors
        {
            get
            {
                var has = errors.Count > 0;
                foreach (var step in steps) has |= step.hasErrors;
                return has;
            }
        }

        public virtual int warningsCount
        {
            get
            {
                var count = warnings.Count;
                foreach (var step in steps) count += step.warningsCount;
                return count;
            }
        }

        public virtual bool hasWarnings
        {
            get
            {
                var has = warnings.Count > 0;
                foreach (var step in steps) has |= step.hasWarnings;
                return has;
            }
        }

        protected ReportBase()
        {
            m_Errors = new ConcurrentQueue<string>();
            m_Warnings = new ConcurrentQueue<string>();
            m_Messages = new ConcurrentQueue<(string, Severity)>();
            m_ImportSteps = new ConcurrentQueue<Report.ImportStep>();
        }

        public void AddError(string message)
        {
            m_Errors.Enqueue(message);
        }

        public void AddWarning(string message)
        {
            m_Warnings.Enqueue(message);
        }

        /// <summary>
        /// Messages default to Normal severity; the printer shows a message only when its severity
        /// is at or above the requested threshold.
        /// </summary>
        public void AddMessage(string message, Severity severity = Severity.Normal)
        {
            m_Messages.Enqueue((message, severity));
        }

        public void AddMessage((string, Severity) message)
        {
            m_Messages.Enqueue(message);
        }

        /// <summary>
        /// Creates the step with a new PerformanceCounter, so disposing it records a time; use the
        /// overload with a counter to supply one.
        /// </summary>
        public Report.ImportStep AddImportStep(string name)
        {
            var step = new Report.ImportStep(name, new PerformanceCounter());
            m_ImportSteps.Enqueue(step);
            return step;
        }

        public Report.ImportStep AddImportStep(string name, PerformanceCounter perf)
        {
            var step = new Report.ImportStep(name, perf);
            m_ImportSteps.Enqueue(step);
            return step;
        }

        /// <summary>
        /// Queues an existing step instance instead of creating one, which lets several nodes share
        /// one step, as the Extensions helpers and UniqueSteps do.
        /// </summary>
        public void AddImportStep(Report.ImportStep step)
        {
            m_ImportSteps.Enqueue(step);
        }
    }
}
