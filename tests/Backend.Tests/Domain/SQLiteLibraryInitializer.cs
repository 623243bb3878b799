using System.Runtime.CompilerServices;
using Shared.Storage.SQLite;

namespace Backend.Tests.Domain
{
    internal static class SQLiteLibraryInitializer
    {
        /// <summary>
        /// Runs the storage's choice of native SQLite library before any test opens a database, so
        /// one process never binds to two SQLite builds.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            RuntimeHelpers.RunModuleConstructor(typeof(SQLiteHelper).Module.ModuleHandle);
        }
    }
}
