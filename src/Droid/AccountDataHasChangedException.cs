using System;
using System.Text;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Mobile4.Droid
{
    /// <summary>
    /// Carries a stack trace given as a string, which StackTrace returns in place of the runtime
    /// one.
    /// </summary>
    public class AccountDataHasChangedException : Exception, ISerializable
    {
        private string oldStackTrace;

        [JsonConstructor]
        public AccountDataHasChangedException(string message, string stackTrace): base(message)
        {
            this.oldStackTrace = stackTrace;
        }

        public AccountDataHasChangedException(string stackTrace) : base()
        {
            this.oldStackTrace = stackTrace;
        }

        public AccountDataHasChangedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (info != null)
            {
                // This builds a separate instance and discards it, so oldStackTrace stays null on
                // this object.
                new AccountDataHasChangedException(info.GetString("Message"), info.GetString("StackTrace"));
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info != null)
            {
                // Only Message is written here; StackTrace is not added.
                info.AddValue("Message", Message);
            }
        }

        public override string StackTrace
        {
            get
            {
                return oldStackTrace;
            }
        }
    }
}
