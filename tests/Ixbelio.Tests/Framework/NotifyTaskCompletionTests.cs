/*
 * Checks that NotifyTaskCompletion, watching a task that faults, exposes the failure through
 * IsFaulted and ErrorMessage and raises PropertyChanged for both. The task is faulted only after
 * the handler is attached, and awaiting TaskCompleted lets the watcher finish its notifications
 * before the asserts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixbelio.Framework;
using Xunit;

namespace Ixbelio.Tests.Framework
{
    public class NotifyTaskCompletionTests
    {
        [Fact]
        public async Task FireAndForgetReportsTheFailureOfItsTask()
        {
            var source = new TaskCompletionSource<bool>();
            var watcher = NotifyTaskCompletion.Create(source.Task);
            var changed = new List<string>();
            watcher.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            source.SetException(new TimeoutException("no reply"));
            await watcher.TaskCompleted;

            Assert.True(watcher.IsFaulted);
            Assert.Equal("no reply", watcher.ErrorMessage);
            Assert.Contains("IsFaulted", changed);
            Assert.Contains("ErrorMessage", changed);
        }
    }
}
