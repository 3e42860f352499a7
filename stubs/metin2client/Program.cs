// Plain stand-in for the game client metin2client.exe, a host program that is not rebuilt here:
// started, it appends one line with its arguments to syslog.txt in its working folder and exits.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        File.AppendAllText("syslog.txt", "metin2client " + String.Join(" ", args) + Environment.NewLine);
    }
}
