using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// An exception put into text, with details from the providers registered for its type (and
    /// for its inner exceptions).
    /// </summary>
    public class ExceptionInfo
    {
        private static readonly List<KeyValuePair<Type, Func<Exception, string>>> _detailsProviders = new List<KeyValuePair<Type, Func<Exception, string>>>();

        private ExceptionInfo(string type, string message, string details, string stackTrace, ExceptionInfo[] innerExceptions)
        {
            Type = type;
            Message = message;
            Details = details;
            StackTrace = stackTrace;
            InnerExceptions = innerExceptions;
        }

        public string Type { get; }
        public string Message { get; }
        public string Details { get; }
        public string StackTrace { get; }
        public ExceptionInfo[] InnerExceptions { get; }

        public static void RegisterExceptionDetailsProvider<TException>(Func<TException, string> detailsProvider) where TException : Exception
        {
            lock (_detailsProviders)
                _detailsProviders.Add(new KeyValuePair<Type, Func<Exception, string>>(typeof(TException), e => detailsProvider((TException)e)));
        }

        public static ExceptionInfo Create(Exception exception)
        {
            if (exception == null)
                return null;

            string details;
            lock (_detailsProviders)
                details = string.Concat(_detailsProviders.Where(p => p.Key.IsInstanceOfType(exception)).Select(p => p.Value(exception)));

            var inner = exception is AggregateException aggregate
                ? aggregate.InnerExceptions.ToArray()
                : exception.InnerException == null ? new Exception[0] : new[] { exception.InnerException };

            return new ExceptionInfo(exception.GetType().FullName, exception.Message, details, exception.StackTrace, inner.Select(Create).ToArray());
        }

        public override string ToString()
        {
            var text = $"{Type}: {Message}{Details}";
            if (StackTrace != null)
                text += Environment.NewLine + StackTrace;
            foreach (var inner in InnerExceptions)
                text += Environment.NewLine + " ---> " + inner;
            return text;
        }
    }
}
