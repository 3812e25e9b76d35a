/*
 * Exception, stamped with its construction time, that ReceiverService.serverStart uses to wrap any
 * error that is not a socket, fatal or reception exception.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace MSWComms.Exceptions
{
    [Serializable()]
    public class UnspecifiedException : System.Exception
    {
        DateTime _timestamp;
        public DateTime TimeStamp
        {
            get
            {
                return _timestamp;
            }
        }
        public UnspecifiedException() : base()
        {
            _timestamp = DateTime.Now;
        }
        public UnspecifiedException(string message) : base(message)
        {
            _timestamp = DateTime.Now;
        }
        public UnspecifiedException(string message, System.Exception innerException) : base(message, innerException)
        {
            _timestamp = DateTime.Now;
        }
        /// <summary>
        /// The timestamp is not serialised, so after deserialisation it shows the time this
        /// constructor ran.
        /// </summary>
        public UnspecifiedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _timestamp = DateTime.Now;
        }
    }
}
