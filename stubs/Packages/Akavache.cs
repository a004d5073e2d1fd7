// Stand-in for the Akavache package (no registry here serves it): only the members the app names.
// The app keeps its data through its own storage; this cache holds nothing.
namespace Akavache
{
    public static class BlobCache
    {
        public static void EnsureInitialized() { }

        /// <summary>Nothing to flush: an already completed task.</summary>
        public static Task Shutdown() => Task.CompletedTask;
    }
}

namespace Akavache.Sqlite3
{
    /// <summary>Named only through typeof (a linker hint); never created.</summary>
    public class SQLitePersistentBlobCache { }
}
