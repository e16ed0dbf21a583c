// Stand-in for Windows: plays every .exe installer of the offline package (vcredist, DXSETUP.exe,
// ...) on Linux runs. stubs/build.sh compiles it and stubs/mkzip.py packs it under each .exe name.
// It prints its name and arguments and exits 0.
using System;
using System.Reflection;

internal static class StandInInstaller
{
    private static int Main(string[] args)
    {
        Console.WriteLine("[stand-in installer] " + Assembly.GetEntryAssembly().Location + " " + string.Join(" ", args));
        return 0;
    }
}
