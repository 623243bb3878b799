/*
 * Defines two timeline-entity exceptions that derive from InvalidOperationException, so a handler
 * for that base type also catches them; each offers the usual constructors with no message, a
 * message, or a message plus inner exception.
 */
namespace Shared.Storage.TimelineEntities
{
	using System;

	internal class TimelineEntityAlreadyExistsException : InvalidOperationException
	{
		public TimelineEntityAlreadyExistsException()
		{
		}

		public TimelineEntityAlreadyExistsException(string message)
			: base(message)
		{
		}

		public TimelineEntityAlreadyExistsException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	internal class TimelineEntityNotFoundException : InvalidOperationException
	{
		public TimelineEntityNotFoundException()
		{
		}

		public TimelineEntityNotFoundException(string message)
			: base(message)
		{
		}

		public TimelineEntityNotFoundException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
