/*
 * Starts the built programs with mono, the way their users start them, and collects what they
 * print and their exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Programs {
    /// <summary>Output folder of a program project built in the same configuration as the tests.</summary>
    public static string Folder(string part) {
        DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
        return Path.Combine(output.Parent.Parent.Parent.Parent.FullName, part, "bin", output.Parent.Name, output.Name);
    }
    public static string ConPtyHost { get { return Path.Combine(Folder("001_part"), "ConPtyHost.exe"); } }
    public static string Window { get { return Path.Combine(Folder("002_part"), "WolfAppRestoreLite.exe"); } }

    /// <summary>Starts a program in its own folder; each pair of settings is a variable and its value.</summary>
    public static Process Start(string exe, string arguments, params string[] settings) {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(exe)
        };
        for (int index = 0; index < settings.Length; index += 2) info.EnvironmentVariables[settings[index]] = settings[index + 1];
        return Process.Start(info);
    }

    /// <summary>Runs to the end with the given stdin; returns the exit code and the stdout bytes.</summary>
    public static int Run(string exe, string arguments, byte[] input, out byte[] output, params string[] settings) {
        using (Process process = Start(exe, arguments, settings)) {
            MemoryStream buffer = new MemoryStream();
            Task copy = process.StandardOutput.BaseStream.CopyToAsync(buffer);
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60000), "program did not end");
            copy.Wait();
            output = buffer.ToArray();
            return process.ExitCode;
        }
    }

    /// <summary>Runs a helper command to its end and returns what it printed.</summary>
    public static string Command(string file, string arguments) {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    /// <summary>Waits up to 20 s for a visible window with this title, then a second for it to settle.</summary>
    public static void WaitForWindow(string title) {
        for (int tries = 0; Command("xdotool", "search --onlyvisible --name ^" + title + "$").Length == 0; tries++) {
            Assert.True(tries < 100, "no window " + title);
            Thread.Sleep(200);
        }
        Thread.Sleep(1000);
    }
}
