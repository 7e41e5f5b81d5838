using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Xunit;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin.Tests
{
    /// <summary>
    /// Runs Yukarinette.exe in a copy of the build's host folder, with the settings, rule,
    /// dictionary and preset files that a test writes there, and reads the player's lines.
    /// </summary>
    sealed class Host : IDisposable
    {
        static readonly string BuildDir = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "HostDir").Value;

        /// <summary>The host folder, also the plug-ins' temp folder; its name holds a space, as many users' do.</summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "host " + Path.GetRandomFileName());
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly StringBuilder log = new StringBuilder();
        readonly string name;
        readonly string configFile;
        Process process;
        StreamWriter input;

        public Host(string name, string configFile)
        {
            this.name = name;
            this.configFile = configFile;
            foreach (string file in Directory.GetFiles(BuildDir, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
            {
                string copy = Path.Combine(Dir, file.Substring(BuildDir.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        /// <summary>Writes a rule or dictionary file in Shift_JIS, as users' files are.</summary>
        public string Csv(string fileName, params string[] rows)
        {
            string path = Path.Combine(Dir, fileName);
            File.WriteAllLines(path, rows, Encoding.GetEncoding("Shift_JIS"));
            return path;
        }

        public void Presets(params object[] presets)
        {
            File.WriteAllText(Path.Combine(Dir, "CeVIOPreset.json"), JsonConvert.SerializeObject(presets));
        }

        public void Settings(ConfigData data)
        {
            File.WriteAllText(Path.Combine(Dir, configFile), JsonConvert.SerializeObject(new Dictionary<string, ConfigData> { { name, data } }));
        }

        public void Start()
        {
            var info = new ProcessStartInfo(Path.Combine(Dir, "Yukarinette.exe"), "\"" + name + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            info.EnvironmentVariables["TMPDIR"] = Dir;
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>Hands on a phrase and returns the line that the player prints for it.</summary>
        public string Say(string phrase)
        {
            input.WriteLine(phrase);
            string line;
            Assert.True(lines.TryTake(out line, 30000), "no player line for " + phrase + "\n" + log);
            return line;
        }

        /// <summary>Hands on a phrase that speaks nothing.</summary>
        public void Pin(string phrase)
        {
            input.WriteLine(phrase);
        }

        /// <summary>Ends the input and returns the host's exit code and every line left over.</summary>
        public string Close()
        {
            input.Close();
            Assert.True(process.WaitForExit(30000));
            process.WaitForExit();
            return process.ExitCode + string.Concat(lines.Select(l => "\n" + l));
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited) process.Kill();
            Directory.Delete(Dir, true);
        }
    }
}
