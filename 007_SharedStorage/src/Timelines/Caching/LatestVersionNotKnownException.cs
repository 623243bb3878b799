/*
 * Exception type with the standard constructors: no arguments, a message, a message with an inner
 * exception, and the protected one that rebuilds it from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Storage.Timelines.Caching
{
	[Serializable]
	public class LatestVersionNotKnownException : Exception
	{
		public LatestVersionNotKnownException()
		{
		}

		public LatestVersionNotKnownException(string message) : base(message)
		{
		}

		public LatestVersionNotKnownException(string message, Exception inner) : base(message, inner)
		{
		}

		protected LatestVersionNotKnownException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
