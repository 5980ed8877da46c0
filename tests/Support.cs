using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ReLoupKing.Example;
using UnityEngine;
using Xunit;

namespace ReLoupKing.Tests
{
    /// <summary>
    /// Runs the host in a process of its own, as the README's start command does, so that every run
    /// begins with a fresh plug-in. Its PlayerPrefs file lives in the run's working folder.
    /// </summary>
    public static class HostProcess
    {
        public static string NewFolder() => Directory.CreateTempSubdirectory("reloupking").FullName;

        /// <summary>The host's output for the commands, one a line.</summary>
        public static string[] Run(string commands, string folder = null, bool lnr = false)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder ?? NewFolder(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            if (lnr) start.ArgumentList.Add("--lnr");
            try
            {
                using Process process = Process.Start(start)!;
                process.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            }
            finally
            {
                if (folder == null) Directory.Delete(start.WorkingDirectory, true);
            }
        }

        /// <summary>Commands that click the panel element at the path, then let a frame pass.</summary>
        public static string Click(string path) => $"point {path} 0.5 0.5; press; frames 1; release; frames 1";

        /// <summary>The local player in the lobby with the mirror open and the panel unlocked.</summary>
        public const string Unlocked = "join 1 alice; mirror on; frames 1; key K; frames 1";

        /// <summary>The last line that starts with the prefix, as show printed it.</summary>
        public static string Last(string[] lines, string prefix) => lines.Last(l => l.StartsWith(prefix));
    }

    /// <summary>
    /// One host inside the test process, for the tests that call the plug-in or the game directly.
    /// The plug-in's state is static and Harmony's patches are global, so there is only one.
    /// </summary>
    public sealed class InProcessHost
    {
        public InProcessHost()
        {
            PlayerPrefs.FilePath = Path.Combine(HostProcess.NewFolder(), "PlayerPrefs.txt");
            Host = new Host(false);
            Host.Start();
            Host.Run("join 1 alice");
            Host.Run("join 2 bob");
            Host.Run("mirror on");
            Host.Run("frames 2");
        }

        public Host Host { get; }

        /// <summary>What show prints.</summary>
        public string[] Show()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            Host.Run("show");
            Console.SetOut(console);
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    [CollectionDefinition("in-process host")]
    public sealed class InProcessHostCollection : ICollectionFixture<InProcessHost>
    {
    }
}
