/*
 * Lists scheduled tasks as a read-only list and disables one task by name.
 */
using System.Collections.Generic;
using Braranex.Core.Abstractions;

namespace Cleanup
{
    public interface IScheduledTaskCatalog
    {
        IReadOnlyList<ScheduledTaskEntry> ListScheduledTasks();
        void DisableScheduledTask(string taskName);
    }
}
