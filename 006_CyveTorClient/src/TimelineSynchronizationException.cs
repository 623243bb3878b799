using System;
using System.Runtime.Serialization;

namespace CyveTor.Client
{
    /// <summary>
    /// Thrown when local and remote change logs cannot be reconciled, for example when one side's
    /// garbage collection has moved past the other side's last public change.
    /// </summary>
    [Serializable]
    public class TimelineSynchronizationException : Exception
    {
        public TimelineSynchronizationException()
        {
        }

        public TimelineSynchronizationException(string message) : base(message)
        {
        }

        public TimelineSynchronizationException(string message, Exception inner) : base(message, inner)
        {
        }

        protected TimelineSynchronizationException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
