/*
 * Wraps a BackgroundWorker so that a task starts at most once. Run calls the optional initialize
 * action on the calling thread and then starts doWork in the background. Cancel calls the optional
 * cancel action and requests cancellation, unless the work has already completed.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace BelraNor.Shell.Controls
{
    public class WorkerProcess
    {
        BackgroundWorker worker { get; set; }
        Action initialize { get; set; }
        Action cancel { get; set; }

        bool processStarted;
        bool processCanceled;
        bool processCompleted;

        public WorkerProcess(Action initialize, Action<object, DoWorkEventArgs> doWork, Action<object, RunWorkerCompletedEventArgs> completed = null, Action cancel = null)
        {
            this.initialize = initialize;
            this.cancel = cancel;

            worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            worker.DoWork += doWork.Invoke;
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // After Cancel, the completed callback is skipped even if doWork finished
                // normally.
                if (!processCanceled)
                {
                    if (completed != null)
                        completed.Invoke(sender, e);
                }

                worker.Dispose();
                processCompleted = true;
            };
        }

        public void Run()
        {
            // Later calls are ignored, so the worker is never started a second time.
            if (!processStarted)
            {
                if (initialize != null)
                    initialize();

                worker.RunWorkerAsync();
                processStarted = true;
            }
        }

        public void Cancel()
        {
            // Without a cancel action, Cancel does nothing and the worker cannot be stopped
            // through it.
            if (!processCompleted && cancel != null)
            {
                cancel();
                worker.CancelAsync();
                processCanceled = true;
            }
        }
    }

    public static class WorkerProcessExtensions
    {
        public static RoutedEventHandler GetCancelHandler(this WorkerProcess process)
        {
            return (sender, e) => process.Cancel();
        }
    }
}
