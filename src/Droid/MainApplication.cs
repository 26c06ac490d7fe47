using Android.App;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.Connect;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid
{
    /// <summary>
    /// Wires the platform parts in before the first screen: the database folder, the connector's
    /// platform hooks and the stored accounts.
    /// </summary>
    [Application]
    public class MainApplication : Application
    {
        public override void OnCreate()
        {
            base.OnCreate();
            RealmHelper.DatabaseFolder = FilesDir.AbsolutePath;
            Connector.Instance.Extension = new NativeConnector();
            AccountsManager.Instance.AccountsList = new AccountListImpl();
        }
    }
}
