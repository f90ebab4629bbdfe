// The game's stand-in: the host (stubs/Host) and the tests start the world through internals.
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("Jotunn")]
[assembly: InternalsVisibleTo("MagiaRuniczna.Tests")]
