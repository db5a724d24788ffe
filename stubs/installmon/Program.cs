// Stand-in for the install monitor (installmon.exe), a host program that Cyvitix.Extensions runs
// with -im: it prints the installation GUID it is given and exits 0.
using System;

namespace InstallMon
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("installmon: " + (args.Length > 0 ? args[0] : ""));
            return 0;
        }
    }
}
