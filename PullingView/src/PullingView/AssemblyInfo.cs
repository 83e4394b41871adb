using System.Runtime.CompilerServices;

// The tests drive the viewer's own (internal) members.
[assembly: InternalsVisibleTo("Tests")]
