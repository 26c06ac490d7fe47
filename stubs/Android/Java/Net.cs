// Stands in for Java.Net: the exception a socket read raises on timeout.
namespace Java.Net
{
    public class SocketTimeoutException : Java.IO.IOException
    {
        public SocketTimeoutException()
        {
        }

        public SocketTimeoutException(string message) : base(message)
        {
        }
    }
}
