/*
 * Installs the embedded Sba4 MSI, by default together with the embedded IUM MSI, and returns the
 * installer exit code from Main. Main parses the flags, opens the optional log, runs either the
 * Sba4-only path or the IUM-then-Sba4 path, and then copies the running executable into the
 * program files folder. Each MSI is written to a temp folder, run through msiexec under cmd, and
 * deleted afterwards. Static fields carry the log writer, the flags and whether this run installed
 * IUM, which the rollback path reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Companion_Installer {
    internal static class Program {
        /// <summary>
        /// DefaultInstall treats this code from the IUM install as "already installed" and carries
        /// on with Sba4 rather than stopping.
        /// </summary>
        private const int MsiFatalError = 1603;
        /// <summary>
        /// Holds the extracted MSIs and the log file; it is kept after exit only when logging is
        /// on.
        /// </summary>
        private static readonly string ExtractDir = Path.Combine(Path.GetTempPath(), "SBACompanionTemp");

        private const int Success = 0;
        private const int Error = -1;
        /// <summary>
        /// Set only when this run installed IUM successfully, so the rollback never removes a copy
        /// that was already present.
        /// </summary>
        private static bool _installedIum = false;
        private static StreamWriter _writer;
        private static bool _logFlag;
        private static bool _silentFlag;

        /// <summary>
        /// Does nothing until Main has set _logFlag and opened _writer; any write error is
        /// swallowed so logging can never end the install.
        /// </summary>
        private static void Log(string message) {
            try {
                if(_logFlag) {
                    _writer.WriteLine(message);
                }
            }
            catch(Exception) {} //the system did something super fucked up, don't bother trying to log it
        }

        /// <summary>
        /// Returns 0 on success, -1 on an unknown flag or internal failure, and otherwise the exit
        /// code of the failing installer.
        /// </summary>
        private static int Main(string[] args) {
            int retVal = Error;
            try {
                if (!Directory.Exists(ExtractDir)) {
                    Directory.CreateDirectory(ExtractDir);
                }
                // Help is checked before unknown flags, so "-help -bogus" prints the help and
                // returns 0; the finally block still runs and removes the temp folder.
                if(HelpFlag(args)) {
                    PrintHelp();
                    return Success;
                }
                if(UnknownFlag(args)) {
                    Console.WriteLine("Unknown Flag!\n");
                    PrintHelp();
                    return Error;
                }
                // The writer is opened right after the flag is set, so nothing can be logged
                // before this point.
                _logFlag = LogFlag(args);
                if(_logFlag) {
                    _writer = new StreamWriter(Path.Combine(ExtractDir, "setup.log"));
                }
                _silentFlag = RunSilent(args);
                // With no flags, the default path installs both packages.
                retVal = NoIum(args) ? Install4NoIum() : DefaultInstall();
                // Runs only after retVal is assigned, so an exception here is logged but leaves
                // the install result unchanged.
                CopyCompanionInstallerToInstallDirectory();
            }
            catch(Exception e) {
                Log(e.Message);
            }
            finally {
                // With logging on, the folder is kept so setup.log survives; without it, the
                // folder and anything left in it are deleted recursively.
                if(_logFlag) {
                    _writer?.Close();
                }
                else {
                    if(Directory.Exists(ExtractDir)) {
                        Directory.Delete(ExtractDir, true);
                    }
                }
            }
            return retVal;
        }

        private static void CopyCompanionInstallerToInstallDirectory() {
            string assemblyPath = Process.GetCurrentProcess().MainModule.FileName;
            // Overwrites any earlier copy; this throws if the target folder does not exist, and
            // Main catches it.
            string installerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Intel\Intel(R) Small Business Advantage Next\RenraRel.exe");

            File.Copy(assemblyPath, installerPath, true);
        }

        private static void PrintHelp() {
            Console.WriteLine("Installs the Intel(R) Small Business Advantage (Intel(R) SBA) application.");
            Console.WriteLine("By default the 4.0 version of Intel(R) SBA will be installed along");
            Console.WriteLine("with Intel(R) Update Manager\n");
            Console.WriteLine("RenraRel.exe [-log] [-silent] [-noium]");
            Console.WriteLine("-log      ---   Writes a log file to \"%temp%/SBACompanionTemp/setup.log\"");
            Console.WriteLine("-silent   ---   Installs software without user interaction.");
            Console.WriteLine("-noium    ---   Installs Intel(R) SBA 4.0 without Intel(R) Update Manager.");
            Console.WriteLine("Press the any key to continue...");
            // Blocks until a key is pressed, even when the help is shown because of an unknown
            // flag.
            Console.ReadKey();
        }

        /// <summary>
        /// Flags are matched whole and case-insensitively; an empty argument list yields false.
        /// </summary>
        private static bool UnknownFlag(IEnumerable<string> args) {
            return args.Any(arg => !arg.Equals("-help", StringComparison.CurrentCultureIgnoreCase)
                                   && !arg.Equals("-log", StringComparison.CurrentCultureIgnoreCase)
                                   && !arg.Equals("-silent", StringComparison.CurrentCultureIgnoreCase)
                                   && !arg.Equals("-noium", StringComparison.CurrentCultureIgnoreCase));
        }

        private static bool HelpFlag(IEnumerable<string> args) {
            return args.Any(arg => arg.Equals("-help", StringComparison.CurrentCultureIgnoreCase));
        }

        private static bool LogFlag(IEnumerable<string> args) {
            return args.Any(arg => arg.Equals("-log", StringComparison.CurrentCultureIgnoreCase));
        }

        private static bool RunSilent(IEnumerable<string> args) {
            return args.Any(arg => arg.Equals("-silent", StringComparison.CurrentCultureIgnoreCase));
        }

        private static bool NoIum(IEnumerable<string> args) {
            return args.Any(arg => arg.Equals("-noium", StringComparison.CurrentCultureIgnoreCase));
        }

        private static int Install4NoIum() {
            var retVal = Install4();
            if(retVal != Success) {
                Console.WriteLine("SBA 4.0 failed to install.");
            }
            return retVal;
        }

        private static int DefaultInstall() {
            var retVal = InstallIum();
            if(retVal == MsiFatalError) {
                Log("Intel Update Manager already installed.");
            }
            else if(retVal != Success) {
                // Any non-zero code other than MsiFatalError stops the run before Sba4 is
                // attempted.
                Console.WriteLine("IUM failed to install;");
                return retVal;
            }
            retVal = Install4();
            if(retVal != Success) {
                Console.WriteLine("SBA 4.0 failed to install!");
                // The update manager is rolled back, and the application's failure code is what
                // the installer returns.
                UninstallIum();
            }
            return retVal;
        }

        /// <summary>
        /// Writes fileData to ExtractDir under filename, runs msiexec on it, and returns the
        /// process exit code, or -1 if anything throws; the MSI file is deleted afterwards in every
        /// case.
        /// </summary>
        private static int ExecuteInstaller(string filename, byte[] fileData, bool install) {
            string msi = Path.Combine(ExtractDir, filename);
            try {
                ProcessStartInfo startinfo = new ProcessStartInfo() { WindowStyle = ProcessWindowStyle.Hidden, FileName = "cmd.exe", WorkingDirectory = ExtractDir };
                File.WriteAllBytes(msi, fileData);
                StringBuilder arguments = new StringBuilder();
                arguments.Append("/C msiexec.exe ");
                // For example, a silent install of Sba4.msi builds "/C msiexec.exe /I Sba4.msi
                // /quiet"; the bare filename resolves because WorkingDirectory is ExtractDir.
                arguments.Append(install ? "/I " : "/x ");
                arguments.Append(filename);
                if(_silentFlag) {
                    arguments.Append(" /quiet");
                }
                startinfo.Arguments = arguments.ToString();
                using(Process process = Process.Start(startinfo)) {
                    if(process == null) {
                        throw new Exception("Error creating " + filename + " install process");
                    }
                    // Blocks until cmd, and with it msiexec, has exited, so the next package never
                    // starts while one is still running.
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch(Exception) {
               return Error;
            }
            finally {
                // Runs after the process has exited or after a failure, so the extracted MSI is
                // removed whatever the outcome.
                if(File.Exists(msi)) {
                    File.Delete(msi);
                }
            }
        }
        //install sba from resource
        private static int Install4() {
            byte[] sba = Properties.Resources.Sba4;
            Log("Installing SBA 4.0 ");
            int retVal = ExecuteInstaller("Sba4.msi", sba, true);
            Log("SBA 4.0 Installation Returned Code: " + retVal);
            return retVal;
        }
        //installs Intel Update Manager from resource
        private static int InstallIum() {
            //we need to make sure that Intel Update Manager is not already installed.
            if(IsIumInstalled()) {
                // An existing install returns Success without setting _installedIum, so a later
                // Sba4 failure leaves it installed.
                Log("Intel Update Manager already installed");
                return Success;
            }
            byte[] ium = Properties.Resources.IUM;
            Log("Installing Intel Update Manager");
            int retVal = ExecuteInstaller("IUM.msi", ium, true);
            Log("Intel Update Manager Installation Returned Code: " + retVal);
            if(retVal == Success) {
                _installedIum = true;
            }
            return retVal;
        }

        //uninstalls Intel Update Manager from resource
        private static int UninstallIum() {
            byte[] ium = Properties.Resources.IUM;
            // Returns Success without running msiexec unless this run installed IUM.
            if(!_installedIum) {
                return Success;
            }
            Log("Uninstalling Intel Update Manager");
            int retVal = ExecuteInstaller("IUM.msi", ium, false);
            Log("Uninstalling Intel Update Manager Returned Code: " + retVal);
            return retVal;
        }

        private static bool IsIumInstalled() {
            bool isInstalled = false;
            try {
                // Reads the 32-bit view of HKLM, so the key is found under the Wow6432Node path on
                // 64-bit Windows.
                using(RegistryKey localMachineRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
                    using(RegistryKey updateManagerKey = localMachineRegKey.OpenSubKey(@"SOFTWARE\Intel\UpdateManager")) {
                        if(updateManagerKey != null) {
                            // A missing value gives the empty default; a value that is not a
                            // string throws on the cast, and the catch then reports false.
                            var iumVersion = (string)updateManagerKey.GetValue("IUM_Version", string.Empty);
                            //version will only be empty if IUM is not installed, otherwise it won't be null or empty.
                            if(!string.IsNullOrEmpty(iumVersion)) {
                                isInstalled = true;
                            }
                        }
                    }
                }
            }
            catch(Exception) {
                // Any registry failure counts as "not installed", which makes InstallIum try to
                // install.
                isInstalled = false;
            }
            return isInstalled;
        }
    }
}
