// The runner's start: reads one command a line from standard input (see README) until `quit` or
// the end of input.
using System;

namespace DouDizhuRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var runner = new HostRunner(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!runner.Execute(line)) return 0;
            runner.Quit();
            return 0;
        }
    }
}
