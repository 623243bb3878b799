using CyveTor.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.CyveTor.Shared.DocumentTracking;

namespace CyveTor.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>
    /// Names the document an application shows.
    /// </summary>
    public interface IDocumentRetreiver
    {
        DocumentCacheOption DocumentCacheOption { get; }

        /// <summary>
        /// Null when the application is not this retriever's or shows no known document.
        /// </summary>
        DocumentInfo GetDocument(ApplicationInfo application);
    }
}
