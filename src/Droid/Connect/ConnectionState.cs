/*
 * Three connection states, plus a delegate that receives the new state.
 */
namespace Mobile4.Droid.Connect
{
    public enum ConnectionState
    {
        Offline,
        Connecting,
        Connected
    }
    public delegate void ConnectedChangedHandler(ConnectionState state);
}
