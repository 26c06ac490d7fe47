// Stands in for Org.Json. The files import the namespace but call none of its members; the one
// type here keeps the namespace present.
namespace Org.Json
{
    public class JSONException : Java.Lang.Exception
    {
        public JSONException(string message) : base(message)
        {
        }
    }
}
