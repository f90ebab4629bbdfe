// The engine's stand-in: the host (stubs/Host) and the tests drive the frame loop and input through internals.
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("BepInEx")]
[assembly: InternalsVisibleTo("Jotunn")]
[assembly: InternalsVisibleTo("assembly_valheim")]
[assembly: InternalsVisibleTo("MagiaRuniczna.Tests")]
