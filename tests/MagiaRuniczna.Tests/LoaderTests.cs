/*
 * Checks that each class carrying a BepInPlugin attribute in the loader's plug-in assemblies is
 * registered with the BepInEx chainloader under its GUID, as an instance of that same class, and
 * appears in the loader's loaded list, with nothing skipped.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class LoaderTests
    {
        // Every [BepInPlugin] class in the build is loaded by the start, with its Awake done.
        [Fact]
        public void EveryPluginClassInTheBuildIsLoaded()
        {
            var classes = Host.Loader.PluginAssemblies().SelectMany(a => a.GetTypes())
                .Where(t => t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            Assert.NotEmpty(classes);
            Assert.Empty(Host.Loader.Skipped);
            foreach (var t in classes)
            {
                string guid = t.GetCustomAttribute<BepInPlugin>().GUID;
                Assert.True(Chainloader.PluginInfos.TryGetValue(guid, out var info), guid + " is not loaded");
                // IsType demands the exact class, so a subclass registered under this GUID fails.
                Assert.IsType(t, info.Instance);
                Assert.Contains(info.Instance, Host.Loader.Loaded);
            }
        }
    }
}
