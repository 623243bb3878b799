/*
 * Exception type for database initialization, with the four usual constructors; the protected one
 * rebuilds it from serialized data, as the Serializable attribute requires.
 */
using System;

namespace Shared.Storage.DatabaseInitialization
{
    [Serializable]
    public class DatabaseInitializationException : Exception
    {
        public DatabaseInitializationException()
        {
        }

        public DatabaseInitializationException(string message) : base(message)
        {
        }

        public DatabaseInitializationException(string message, Exception inner) : base(message, inner)
        {
        }

        protected DatabaseInitializationException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
          : base(info, context)
        {
        }
    }
}
