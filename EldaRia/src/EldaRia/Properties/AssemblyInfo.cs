using System.Runtime.CompilerServices;

// The tests drive the dialog's internal controls (paint control, toolbar, panels) as a user would.
[assembly: InternalsVisibleTo("Tests")]
