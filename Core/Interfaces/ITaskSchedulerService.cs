/*
 * Declares creating a scheduled task from XML settings and deleting one by name.
 */
namespace Core.Interfaces
{
    public interface ITaskSchedulerService
    {
        bool Createtask(string taskname, string taskxmlsettings);

        bool DeleteTask(string taskname);
    }
}
