/*
 * Exception that carries the source and destination paths of a failed copy along with its
 * construction time. NetShareSync wraps upload and sync failures in it.
 */
using System;
using System.Runtime.Serialization;

namespace MSWComms.Exceptions
{
    [Serializable()]
    public class FileTransferException : System.Exception
    {
        DateTime _timestamp;
        public String SourcePath { get; set; }
        public String DestinationPath { get; set; }
        public String ErrorMessage { get; set; }
        public DateTime TimeStamp
        {
            get
            {
                return _timestamp;
            }
        }
        public FileTransferException() : base()
        {
            _timestamp = DateTime.Now;
        }
        public FileTransferException(string message) : base(message)
        {
            _timestamp = DateTime.Now;
        }
        /// <summary>
        /// errorMessage becomes both the base Message and ErrorMessage. Either path may be empty or
        /// null when the failure happened before that path was known.
        /// </summary>
        public FileTransferException(String sourcePath, String destinationPath, String errorMessage) : base(errorMessage)
        {
            _timestamp = DateTime.Now;
            SourcePath = sourcePath;
            DestinationPath = destinationPath;
            ErrorMessage = errorMessage;
        }
        /// <summary>
        /// SourcePath, DestinationPath and ErrorMessage are not restored here, so they are null
        /// after deserialisation, and the timestamp is reset.
        /// </summary>
        public FileTransferException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _timestamp = DateTime.Now;
        }
    }
}
