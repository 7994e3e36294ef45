using UnityEngine;
using VikingHomage.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingHomage.Tests
{
    /// <summary>A fresh world per test, built and loaded as the example does it.</summary>
    public static class TestWorld
    {
        public static World Fresh()
        {
            VikingLib.UI.Hub.VikingHubRegistry.Close();
            Host.Reset();
            return World.Build();
        }

        /// <summary>Runs each line as the example does and returns what was printed.</summary>
        public static string Run(this World world, params string[] lines)
        {
            Host.Output.Clear();
            foreach (string line in lines)
                world.Step(line);
            return string.Join("\n", Host.Output);
        }
    }
}
