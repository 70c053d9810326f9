// Stand-in for the ButterScroll setup program that the updater downloads and runs (not the real installer).
// It installs nothing: it takes the silent-install switches, appends the arguments it was run with to a
// .log file beside itself, and exits 0 (1 without /VERYSILENT, as no interactive setup is offered).
using System;
using System.IO;
using System.Reflection;

static class ButterScrollSetup
{
    static int Main(string[] args)
    {
        string exe = Assembly.GetExecutingAssembly().Location;
        File.AppendAllText(exe + ".log", string.Join(" ", args) + Environment.NewLine);
        return Array.IndexOf(args, "/VERYSILENT") >= 0 ? 0 : 1;
    }
}
