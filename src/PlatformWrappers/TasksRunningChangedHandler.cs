/*
 * Callback that is told, as a bool, whether tasks are running.
 */
namespace Mobile4.PlatformWrappers
{
    public delegate void TasksRunningChangedHandler(bool running);
}
