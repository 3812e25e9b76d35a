/*
 * Exception that records the local time at which it was constructed. ReceiverService.serverStart
 * treats it as non-recoverable: it marks the service as faulted and rethrows it out of the worker
 * thread.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace MSWComms.Exceptions
{
    [Serializable()]
    public class FatalException : System.Exception
    {
        DateTime _timestamp;
        public DateTime TimeStamp
        {
            get
            {
                return _timestamp;
            }
        }
        public FatalException() : base()
        {
            _timestamp = DateTime.Now;
        }
        public FatalException(string message) : base(message)
        {
            _timestamp = DateTime.Now;
        }
        public FatalException(string message, System.Exception innerException) : base(message, innerException)
        {
            _timestamp = DateTime.Now;
        }
        /// <summary>
        /// The timestamp is not written to SerializationInfo, so a deserialised instance carries
        /// the time of deserialisation.
        /// </summary>
        public FatalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _timestamp = DateTime.Now;
        }
    }
}
