// The start: builds the world, loads the plug-in, then runs one frame per line of standard input and prints
// what the player would see.
using UnityEngine;

namespace VikingHomage.Example
{
    public static class Program
    {
        public static void Main()
        {
            World world = World.Build();
            Flush();
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                System.Console.WriteLine("> " + line);
                world.Step(line);
                Flush();
            }
        }

        private static void Flush()
        {
            foreach (string line in Host.Output)
                System.Console.WriteLine(line);
            Host.Output.Clear();
        }
    }
}
