using System.Runtime.CompilerServices;

// The tests drive the client's own (internal) classes
[assembly: InternalsVisibleTo("CraftStudio.Tests")]
