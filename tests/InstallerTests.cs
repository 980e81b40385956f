using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SbaTests
{
    /// <summary>
    /// Runs the built installers as a person does, under mono with stubs/ first on PATH, each
    /// run in its own temporary folder and msiexec state folder.
    /// </summary>
    [Collection(ProcessCollection.Name)]
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// An exit status keeps its low byte here, so -1 arrives as 255 and 1603 as 67.
        /// </summary>
        private const int Error = 255;

        /// <summary>
        /// xUnit creates a new instance for each test, so every run gets an empty folder and never
        /// sees another run's installs or logs.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "sba-installer-" + Guid.NewGuid().ToString("N"));
        private readonly string _state;

        public InstallerTests()
        {
            // Installed() lists this folder and Record() writes to it, so it holds the product
            // names the stubs report as installed.
            _state = Path.Combine(_temp, "installed");
            Directory.CreateDirectory(_temp);
        }

        public void Dispose()
        {
            Directory.Delete(_temp, true);
        }

        private int Run(string projectFolder, string executable, string arguments)
        {
            var lines = new BlockingCollection<string>();
            var environment = new Dictionary<string, string>
            {
                { "PATH", Path.Combine(Repository.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH") },
                { "TMPDIR", _temp },
                { "STUB_MSI_STATE", _state }
            };
            using (Process installer = Repository.StartMono(Path.Combine(Repository.Output(projectFolder), executable),
                arguments, lines, environment))
            {
                // With standard input closed, an installer that reads input sees end of input
                // instead of blocking until the timeout.
                installer.StandardInput.Close();
                Assert.True(installer.WaitForExit(60000));
                // The timed wait can return before redirected output is fully read. The untimed
                // call also waits for that, so lines is complete.
                installer.WaitForExit();
                return installer.ExitCode;
            }
        }

        private string[] Installed()
        {
            // A missing state folder means nothing is installed. Names are sorted so the asserts
            // can compare whole arrays in order.
            return Directory.Exists(_state) ? Directory.GetFiles(_state).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        private void Record(string product)
        {
            Directory.CreateDirectory(_state);
            // The failure tests expect 1603 when a product is already recorded here.
            File.WriteAllText(Path.Combine(_state, product), "installed before");
        }

        private string Log(string folder)
        {
            return File.ReadAllText(Path.Combine(_temp, folder, "setup.log"));
        }

        [Fact]
        public void CompanionInstallsTheUpdateManagerThenTheApplicationAndLogsBoth()
        {
            Assert.Equal(0, Run("Companion_Installer", "RenraRel.exe", "-log"));

            Assert.Equal(new[] { "IUM.msi", "Sba4.msi" }, Installed());
            string log = Log("SBACompanionTemp");
            Assert.Contains("Intel Update Manager Installation Returned Code: 0", log);
            Assert.Contains("SBA 4.0 Installation Returned Code: 0", log);
            // The update manager has to be installed before the application.
            Assert.True(log.IndexOf("Installing Intel Update Manager") < log.IndexOf("Installing SBA 4.0"));
        }

        [Fact]
        public void CompanionRollsBackTheUpdateManagerAndReportsTheApplicationsFailure()
        {
            Record("Sba4.msi");

            // IUM installed by this run is rolled back, leaving only the earlier Sba4 record, and
            // the companion temp folder is removed.
            Assert.Equal(1603 & 0xFF, Run("Companion_Installer", "RenraRel.exe", "-silent"));

            Assert.Equal(new[] { "Sba4.msi" }, Installed());
            Assert.False(Directory.Exists(Path.Combine(_temp, "SBACompanionTemp")));
        }

        [Fact]
        public void CompanionStopsWithTheUpdateManagersCodeWhenItsInstallFails()
        {
            Record("IUM.msi");

            // A failed IUM install stops the run before the application is attempted.
            Assert.Equal(1603 & 0xFF, Run("Companion_Installer", "RenraRel.exe", "-log"));

            Assert.Equal(new[] { "IUM.msi" }, Installed());
            Assert.DoesNotContain("Installing SBA 4.0", Log("SBACompanionTemp"));
        }

        [Fact]
        public void CompanionWithNoIumInstallsOnlyTheApplicationAndRefusesUnknownFlags()
        {
            // One unknown flag refuses the whole run before anything is installed, even next to a
            // valid flag.
            Assert.Equal(Error, Run("Companion_Installer", "RenraRel.exe", "-silent -unknown"));
            Assert.Empty(Installed());

            // Flags are matched regardless of case; the OEM test passes "-noium" in lower case.
            Assert.Equal(0, Run("Companion_Installer", "RenraRel.exe", "-NOIUM"));
            Assert.Equal(new[] { "Sba4.msi" }, Installed());
        }

        [Fact]
        public void OemInstallerRunsTheEmbeddedCompanionWithTheFlagsItPassesOn()
        {
            // The OEM installer logs under SBATemp and the companion it runs logs under
            // SBACompanionTemp.
            Assert.Equal(0, Run("OEM_Installer", "EldaRia.exe", "-silent -log"));

            Assert.Equal(new[] { "IUM.msi", "Sba4.msi" }, Installed());
            Assert.Contains("SBA 4.0 Installation Returned Code: 0", Log("SBATemp"));
            Assert.Contains("Intel Update Manager Installation Returned Code: 0", Log("SBACompanionTemp"));
        }

        [Fact]
        public void OemInstallerRunsThe31SetupFirstAndThenTheApplicationWithoutTheUpdateManager()
        {
            // "-3.1" together with "-noium" is refused with 255 and installs nothing.
            Assert.Equal(Error, Run("OEM_Installer", "EldaRia.exe", "-3.1 -noium"));
            Assert.Empty(Installed());

            Assert.Equal(0, Run("OEM_Installer", "EldaRia.exe", "-3.1 -silent"));

            Assert.Equal(new[] { "Sba3_1", "Sba4.msi" }, Installed());
            // "-silent" reaches the 3.1 setup as "-s".
            Assert.Contains("-s", File.ReadAllText(Path.Combine(_state, "Sba3_1")));
        }

        [Fact]
        public void OemInstallerRemoves31AndReportsTheFailureWhenTheApplicationFails()
        {
            Record("Sba4.msi");
            // Program Files is the empty path under Mono, so the 3.1 uninstaller is looked up
            // under the installer's working folder.
            string installed = Path.Combine(Repository.Output("OEM_Installer"), "Intel");
            string uninstaller = Path.Combine(installed, "Intel(R) Small Business Advantage", "uninstall", "Setup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(uninstaller));
            // The script deletes the Sba3_1 record, so the final assert shows the uninstaller ran.
            File.WriteAllText(uninstaller, "#!/bin/sh\nrm \"$STUB_MSI_STATE/Sba3_1\"\n");
            Process.Start("chmod", "+x \"" + uninstaller + "\"").WaitForExit();
            try
            {
                Assert.Equal(1603 & 0xFF, Run("OEM_Installer", "EldaRia.exe", "-3.1 -silent"));

                Assert.Equal(new[] { "Sba4.msi" }, Installed());
            }
            finally
            {
                // This folder sits in the shared build output, so it is removed even when an
                // assert fails.
                Directory.Delete(installed, true);
            }
        }
    }
}
