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
                Assert.IsType(t, info.Instance);
                Assert.Contains(info.Instance, Host.Loader.Loaded);
            }
        }

        // A hard dependency that is absent keeps the plug-in out; a soft one only orders.
        [Fact]
        public void DependenciesOrderAndGate()
        {
            var skipped = new System.Collections.Generic.List<string>();
            var order = Host.Loader.Ordered(new[] { typeof(NeedsMissing), typeof(SoftOnFirst), typeof(First) }, skipped);
            Assert.Equal(new[] { typeof(First), typeof(SoftOnFirst) }, order);
            Assert.Single(skipped);
            Assert.Contains("no.such.plugin", skipped[0]);
        }

        [BepInPlugin("t.first", "First", "1.0.0")] private class First : BaseUnityPlugin { }
        [BepInPlugin("t.soft", "Soft", "1.0.0"), BepInDependency("t.first", BepInDependency.DependencyFlags.SoftDependency)] private class SoftOnFirst : BaseUnityPlugin { }
        [BepInPlugin("t.needs", "Needs", "1.0.0"), BepInDependency("no.such.plugin")] private class NeedsMissing : BaseUnityPlugin { }
    }
}
