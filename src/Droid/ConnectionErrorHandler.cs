/*
 * Callback type for connection errors; handlers get no error details.
 */
namespace Mobile4.Droid
{
    public delegate void ConnectionErrorHandler();
}
