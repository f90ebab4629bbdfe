// Replacement for the Jotunn library: the host and the tests read its registrations through internals.
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("MagiaRuniczna.Tests")]
