// Stand-in for the Unity player (the host program): starts the console player on standard input
// and output.
using System;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return new ConsolePlayer().Run(Console.In, Console.Out, args);
        }
    }
}
