using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// Runs in the current folder, the game's folder (BepInEx/config is made there), and reads the
    /// commands from the file named as the argument, or from standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 0 && !File.Exists(args[0]))
            {
                Console.Error.WriteLine($"no such file: {args[0]}");
                return 1;
            }
            using TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            Host.Run(input);
            return 0;
        }
    }
}
