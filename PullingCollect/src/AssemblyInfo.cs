using System.Runtime.CompilerServices;

// The tests drive the collector's own (internal) members.
[assembly: InternalsVisibleTo("Tests")]
