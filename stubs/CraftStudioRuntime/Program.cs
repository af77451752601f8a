// Stand-in of the CraftStudio game runtime (the real engine is outside this code): it starts, prints what it was given and exits 0.
using System;

namespace CraftStudioRuntime
{
    static class Program
    {
        static int Main(string[] _astrArgs)
        {
            Console.WriteLine("CraftStudio runtime stand-in started");
            foreach (string strArg in _astrArgs)
                Console.WriteLine(strArg);
            return 0;
        }
    }
}
