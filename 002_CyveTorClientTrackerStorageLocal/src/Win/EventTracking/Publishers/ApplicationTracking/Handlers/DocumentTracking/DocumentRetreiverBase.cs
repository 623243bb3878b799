using System.Reflection;
using CyveTor.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.CyveTor.Shared.DocumentTracking;

namespace CyveTor.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>
    /// Asks for the document only of the applications CheckForProcess accepts; the cache option
    /// comes from the class's DocumentRetreiver attribute.
    /// </summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentCacheOption DocumentCacheOption =>
            GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.DocumentCacheOption ?? DocumentCacheOption.NoCache;

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
