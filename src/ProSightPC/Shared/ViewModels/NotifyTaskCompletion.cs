/*
 * A sealed form of NotifyTaskCompletionBase that only passes the task to the base constructor.
 */
using System.Threading.Tasks;

namespace ProSightPC.Shared.ViewModels
{
    public sealed class NotifyTaskCompletion : NotifyTaskCompletionBase
    {
        public NotifyTaskCompletion(Task task)
			: base(task)
        {
        }
    }
}
