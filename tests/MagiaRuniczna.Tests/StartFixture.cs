// Starts the plug-ins once for every test, through the host's own loader, in a game folder of its own.
using System;
using System.IO;
using Xunit;

namespace MagiaRuniczna.Tests
{
    public sealed class StartFixture
    {
        public StartFixture()
        {
            string dir = Path.Combine(Path.GetTempPath(), "magia-tests-" + Guid.NewGuid().ToString("N"));
            Host.Loader.Start(dir);
            Host.Loader.RunFrames(3);
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<StartFixture> { }
}
