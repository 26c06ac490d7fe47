/*
 * Drawer entries with explicit values 0 to 6, so reordering members keeps each number.
 */
namespace Mobile4.Droid.Dashboard
{
    public enum DrawerFunction
    {
        Lists = 0,
        MyTasks = 1,
        Searches = 2,
        Licenses = 3,
        Uploads = 4,
        ManageAccounts = 5,
        DocumentTrays = 6
    }
}
