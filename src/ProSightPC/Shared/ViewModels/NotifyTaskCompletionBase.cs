using System.ComponentModel;
using System.Threading.Tasks;

namespace ProSightPC.Shared.ViewModels
{
    /// <summary>
    /// Watches a Task for bindings: tells whether it has completed or faulted and what its error
    /// was, and raises PropertyChanged for those when the task ends.
    /// </summary>
    public abstract class NotifyTaskCompletionBase : INotifyPropertyChanged
    {
        protected NotifyTaskCompletionBase(Task task)
        {
            Task = task;
            if (!task.IsCompleted)
            {
                _ = WatchTaskAsync(task);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Task Task { get; private set; }

        public bool IsCompleted { get { return Task.IsCompleted; } }

        public bool IsFaulted { get { return Task.IsFaulted; } }

        public string ErrorMessage { get { return Task.Exception?.InnerException?.Message; } }

        private async Task WatchTaskAsync(Task task)
        {
            try
            {
                await task;
            }
            catch
            {
                // The fault stays on the task and is read through IsFaulted and ErrorMessage.
            }

            foreach (string name in new[] { "IsCompleted", "IsFaulted", "ErrorMessage" })
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
