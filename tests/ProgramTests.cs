/*
 * Runs MH4215U.exe under mono against a throwaway registry folder and checks what it changes.
 * Register writes each key as a directory holding values.xml. StartConfigureMobileHub launches
 * copies of sleep named ConfigureMobileHub. Run points MONO_REGISTRY_PATH at the folder and
 * returns the exit code. Each test then inspects the folder and the started processes, and Dispose
 * kills any process still running and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CU4215U.Tests
{
    public class ProgramTests : IDisposable
    {
        private const string UNINSTALL_KEY = "LocalMachine/software/wow6432node/microsoft/windows/currentversion/uninstall/";
        private const string HUB_KEY = UNINSTALL_KEY + "{63503a8f-8324-48c9-a830-e1f1a41a7ee3}";
        private const string CLSID_VALUES = "LocalMachine/software/wow6432node/classes/clsid/{28348216-4658-427c-ad63-ebadd20f1ed2}/values.xml";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder and
        /// no keys carry over.
        /// </summary>
        private readonly string _registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly List<Process> _processes = new List<Process>();

        [Fact]
        public void RemovesAnInstalledHub()
        {
            Register(HUB_KEY, "TELTATRA Mobile Hub");
            Register(UNINSTALL_KEY + "other", "Other Product");
            StartConfigureMobileHub();
            // Two processes are started, so the program must end every ConfigureMobileHub process,
            // as the check below requires within 5 seconds each.
            StartConfigureMobileHub();

            Assert.Equal(0, Run());
            Assert.All(_processes, process => Assert.True(process.WaitForExit(5000)));
            Assert.False(Directory.Exists(Path.Combine(_registry, HUB_KEY)));
            Assert.True(Directory.Exists(Path.Combine(_registry, UNINSTALL_KEY + "other")));
            // The program must also write LocalSystem as the string FALSE under this CLSID key.
            Assert.Matches("name=\"LocalSystem\"\\s+type=\"string\">FALSE<", File.ReadAllText(Path.Combine(_registry, CLSID_VALUES)));
        }

        [Fact]
        public void LeavesANearMissAlone()
        {
            // A name differing only by a suffix must not match, so the key stays, the process
            // keeps running and no CLSID values are written.
            Register(HUB_KEY, "TELTATRA Mobile Hub 2");
            StartConfigureMobileHub();

            Assert.Equal(0, Run());
            Assert.False(_processes[0].HasExited);
            Assert.True(Directory.Exists(Path.Combine(_registry, HUB_KEY)));
            Assert.False(File.Exists(Path.Combine(_registry, CLSID_VALUES)));
        }

        public void Dispose()
        {
            foreach (var process in _processes)
                if (!process.HasExited)
                    process.Kill();
            Directory.Delete(_registry, true);
        }

        private void Register(string key, string displayName)
        {
            Directory.CreateDirectory(Path.Combine(_registry, key));
            File.WriteAllText(Path.Combine(_registry, key, "values.xml"),
                "<values><value name=\"DisplayName\" type=\"string\">" + displayName + "</value></values>");
        }

        private void StartConfigureMobileHub()
        {
            var path = Path.Combine(_registry, "ConfigureMobileHub");
            // The copy's file name is what makes the process appear as ConfigureMobileHub; it is
            // copied once and reused for later starts.
            if (!File.Exists(path))
                File.Copy("/bin/sleep", path);
            _processes.Add(Process.Start(path, "60"));
        }

        private int Run()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MH4215U.exe"));
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = _registry;
            using (var program = Process.Start(start))
            {
                program.WaitForExit();
                return program.ExitCode;
            }
        }
    }
}
