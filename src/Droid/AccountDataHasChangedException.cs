/*
 * Exception for account data that has changed, whose StackTrace property returns a string supplied
 * by the creator instead of the runtime trace. That string travels with the exception: the JSON
 * constructor takes it with the message, and binary serialization writes it under the "StackTrace"
 * key in GetObjectData and reads it back in the serialization constructor.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Mobile4.Droid
{
    public class AccountDataHasChangedException : Exception, ISerializable
    {
        private string oldStackTrace;

        [JsonConstructor]
        public AccountDataHasChangedException(string message, string stackTrace): base(message)
        {
            this.oldStackTrace = stackTrace;
        }

        /// <summary>
        /// Leaves the base message at its default; ExceptionHandler.GetUserMessage shows a
        /// localized resource text for this type instead.
        /// </summary>
        public AccountDataHasChangedException(string stackTrace) : base()
        {
            this.oldStackTrace = stackTrace;
        }

        public AccountDataHasChangedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (info != null)
            {
                // Restores the stack trace string written by GetObjectData.
                this.oldStackTrace = info.GetString("StackTrace");
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info != null)
            {
                // Message is written by the base; the stack trace string is added here.
                info.AddValue("StackTrace", oldStackTrace);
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
