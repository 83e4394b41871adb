using System;
using System.Threading;

namespace Zennorio.Taxonomy2 {
    /// <summary>
    /// Static (singleton) class that holds the latest database available and
    /// allows waiting for it to be available in a thread safe way.
    /// </summary>
    public static class LatestTaxonomy {
        static TaxonomyDatabase                _database               = null;
        static readonly ManualResetEventSlim   isAvailableWaitHandle   = new ManualResetEventSlim(false);

        /// <summary>
        /// Database of all tree species that you can lookup species by id from.
        /// Throws when the value being set is null.
        /// </summary>
        /// <returns>Currently available database, or null, if the database hasn't been loaded yet.</returns>
        public static TaxonomyDatabase Database {
            // CompareExchange with null/null never changes the field; it is used only as a
            // full-fence read.
            get {
                // Using Interlocked.CompareExchange to always read the very latest static value available.
                return Interlocked.CompareExchange(ref _database, null, null);
            }
            private set {
                // Publish the reference before signalling, so a thread woken by the event always
                // sees a non-null database.
                Interlocked.Exchange(ref _database, value ?? throw new ArgumentNullException(nameof(value)));
                // The event is never reset, so once set every later wait returns immediately.
                MarkDatabaseAvailable();
            }
        }

        /// <summary>
        /// Whether the database is available.
        /// </summary>
        public static bool IsDatabaseAvailable {
            get {
                return Database != null;
            }
        }

        static void MarkDatabaseAvailable() {
            isAvailableWaitHandle.Set();
        }

        /// <summary>
        /// Waits on the calling thread until the database becomes available if it's unavailable, or
        /// returns the database if it's already available.
        /// </summary>
        /// <returns>The available database (after waiting synchronously for it to become available).</returns>
        public static TaxonomyDatabase GetOrWaitForDB() {
            // Skips the event wait when the database is already published.
            if (!IsDatabaseAvailable) {
                WaitUntilDatabaseAvailable();
            }

            return Database;
        }

        /// <summary>
        /// Waits on the calling thread until the database is available.
        /// </summary>
        public static void WaitUntilDatabaseAvailable() {
            // Blocks indefinitely with no timeout; if nothing ever loads a database, callers hang.
            isAvailableWaitHandle.Wait();
        }

        /// <summary>
        /// Loads the database that ships with the library as an embedded file.
        /// </summary>
        public static void LoadEmbedded() {
            // Check and assignment are not atomic, so two threads may both load and the last
            // assignment wins.
            if (IsDatabaseAvailable) {
                // If another thread already loaded the database, don't bother with loading the embedded one.
                return;
            }

            // Loading throws if parsing fails, leaving the database unavailable and waiters still
            // blocked.
            Database = TaxonomyUpdater.LoadEmbeddedDatabase();
        }
    }
}
