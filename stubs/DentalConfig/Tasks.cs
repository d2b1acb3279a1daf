// Stand-in for the host program's task helpers (DentalConfig.Threading.Tasks): a task wrapped so
// that its completion, result and exception arrive through PropertyChanged. No WPF type.
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace DentalConfig.Threading.Tasks
{
    public interface INotifyTaskCompletion<T> : INotifyPropertyChanged
    {
        Task<T> Task { get; }

        bool IsCompleted { get; }

        bool IsSuccessfullyCompleted { get; }

        /// <summary>The task's result once it ran to completion, else default.</summary>
        T Result { get; }

        /// <summary>The task's (first inner) exception; a TaskCanceledException when it was cancelled.</summary>
        Exception Exception { get; }
    }

    public static class NotifyTaskCompletion
    {
        /// <summary>
        /// When the task ends, PropertyChanged is raised for Result or Exception, then
        /// IsSuccessfullyCompleted, then IsCompleted, on the synchronization context of the
        /// caller where there is one. A task already ended is reported after the caller's code
        /// has run, so it can still subscribe.
        /// </summary>
        public static INotifyTaskCompletion<T> Create<T>(Task<T> task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            var watcher = new Watcher<T>(task);
            watcher.Watch();
            return watcher;
        }

        private class Watcher<T> : INotifyTaskCompletion<T>
        {
            public Watcher(Task<T> task)
            {
                Task = task;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public Task<T> Task { get; }

            public bool IsCompleted => Task.IsCompleted;

            public bool IsSuccessfullyCompleted => Task.Status == TaskStatus.RanToCompletion;

            public T Result => IsSuccessfullyCompleted ? Task.Result : default(T);

            public Exception Exception => Task.IsCanceled ? new TaskCanceledException(Task) : Task.Exception?.InnerException;

            public async void Watch()
            {
                try
                {
                    if (Task.IsCompleted)
                    {
                        await System.Threading.Tasks.Task.Yield();
                    }
                    await Task;
                }
                catch (Exception)
                {
                    // Reported through Exception.
                }
                Raise(IsSuccessfullyCompleted ? nameof(Result) : nameof(Exception));
                Raise(nameof(IsSuccessfullyCompleted));
                Raise(nameof(IsCompleted));
            }

            private void Raise(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
