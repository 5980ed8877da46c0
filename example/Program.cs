using System;
using System.Linq;

namespace ReLoupKing.Example
{
    /// <summary>
    /// Starts the host (with --lnr, beside the other mod's stand-in) and runs the commands read from
    /// standard input, one a line, until quit or the end of the input.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(args.Contains("--lnr"));
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null && host.Run(line))
            {
            }
        }
    }
}
