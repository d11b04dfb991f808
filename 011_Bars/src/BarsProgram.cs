using System;

namespace Bars
{
    /// <summary>
    /// The program's start: a text front end that creates the game's own classes and sets them going.
    /// </summary>
    public static class BarsProgram
    {
        public static int Main(string[] args)
        {
            Console.Error.WriteLine("usage: dotnet run --project . -- [--save DIR]  (the offline career is not in the build yet)");
            return 2;
        }
    }
}
