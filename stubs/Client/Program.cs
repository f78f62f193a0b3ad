// Stand-in for the game client Client.exe, a host program that is not rebuilt: it prints its arguments on one line.
namespace GarroVex
{
    using System;

    static class Client
    {
        static void Main(string[] args)
        {
            Console.WriteLine(string.Join(" ", args));
        }
    }
}
