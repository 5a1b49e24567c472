/*
 * Lets a view bind to a task that is started without being awaited. The constructor starts
 * WatchTaskAsync at once; it awaits the task and swallows any exception so the failure counts as
 * observed, then raises PropertyChanged for each state property. The properties read the task
 * directly, so the event only tells bindings to read them again.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Watches a task started without awaiting it: its failure is observed and reported
    /// through IsFaulted, Exception and ErrorMessage, with PropertyChanged when it ends.
    /// </summary>
    public sealed class NotifyTaskCompletion : INotifyTaskCompletion
    {
        private NotifyTaskCompletion(Task task)
        {
            Task = task;
            TaskCompleted = WatchTaskAsync(task);
        }

        public static NotifyTaskCompletion Create(Task task)
        {
            return new NotifyTaskCompletion(task);
        }

        public static NotifyTaskCompletion Create(Func<Task> asyncAction)
        {
            return Create(asyncAction());
        }

        private async Task WatchTaskAsync(Task task)
        {
            try
            {
                await task;
            }
            catch
            {
                // observed here, reported through the properties below
            }

            foreach (var name in new[] { "Status", "IsCompleted", "IsNotCompleted", "IsSuccessfullyCompleted",
                "IsCanceled", "IsFaulted", "Exception", "InnerException", "ErrorMessage" })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public Task Task { get; private set; }
        /// <summary>
        /// Ends when the watch ends and never faults, so awaiting it needs no try/catch.
        /// </summary>
        public Task TaskCompleted { get; private set; }
        public TaskStatus Status => Task.Status;
        public bool IsCompleted => Task.IsCompleted;
        public bool IsNotCompleted => !Task.IsCompleted;
        public bool IsSuccessfullyCompleted => Task.Status == TaskStatus.RanToCompletion;
        public bool IsCanceled => Task.IsCanceled;
        public bool IsFaulted => Task.IsFaulted;
        public AggregateException Exception => Task.Exception;
        public Exception InnerException => Exception?.InnerException;
        /// <summary>
        /// Null while the task runs and after success; after a fault it is the first inner
        /// exception's message, not the AggregateException's.
        /// </summary>
        public string ErrorMessage => InnerException?.Message;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
