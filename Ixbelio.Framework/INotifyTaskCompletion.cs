/*
 * Contract for a bindable wrapper around a Task that exposes its status, outcome and error details
 * as properties raising change notifications. The generic form narrows Task to Task<TResult> and
 * adds its Result.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Ixbelio.Framework
{
    public interface INotifyTaskCompletion : INotifyPropertyChanged
    {
        Task Task { get; }
        Task TaskCompleted { get; }
        TaskStatus Status { get; }
        Boolean IsCompleted { get; }
        Boolean IsNotCompleted { get; }
        Boolean IsSuccessfullyCompleted { get; }
        Boolean IsCanceled { get; }
        Boolean IsFaulted { get; }
        AggregateException Exception { get; }
        Exception InnerException { get; }
        String ErrorMessage { get; }
    }

    public interface INotifyTaskCompletion<TResult> : INotifyTaskCompletion
    {
        new Task<TResult> Task { get; }
        TResult Result { get; }
    }
}
