// The mod loader's stand-in: the host (stubs/Host) and the tests load plug-ins and read the log through internals.
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("Jotunn")]
[assembly: InternalsVisibleTo("MagiaRuniczna.Tests")]
