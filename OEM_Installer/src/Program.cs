/*
 * Extracts installer executables embedded as resources into a temp folder, runs them through
 * cmd.exe and returns their exit code as the process result. Main checks the flags, rejects any it
 * does not know, then runs either the 4.0 package alone or the 3.1 package followed by 4.0. The
 * parsed flags live in static fields, and Main must set them before any Install method runs,
 * because those methods build each installer's argument string from them. At exit the temp folder
 * is deleted unless -log was given, so that the log file survives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using OEM_Installer.Properties;

namespace OEM_Installer
{
    static class Program
    {
        const int Success = 0;
        const int Error = -1;

        /// <summary>
        /// This one folder holds the extracted installers and setup.log, and it is the working
        /// directory for cmd.exe.
        /// </summary>
        static readonly string ExtractDir =
            Path.Combine(Path.GetTempPath(), "SBATemp");

        /// <summary>
        /// Only created when -log is passed, so it stays null otherwise.
        /// </summary>
        private static StreamWriter _writer;
        private static bool _logFlag;
        private static bool _silentFlag;
        private static bool _noIum;


        /// <summary>
        /// Checks _logFlag before touching the writer, so a null writer is never used when logging
        /// is off. Write errors are swallowed so that a logging failure cannot abort an install.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                if (!_logFlag)
                    return;

                _writer.WriteLine(message);
            }
            catch (Exception)
            {
                //Ignore
            }
        }

        /// <summary>
        /// Performs the OEMAPP Installation
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <returns>success code: 0 complete, -1 error</returns>
        private static int Main(string[] args)
        {
            // Starts as Error so that every path through the catch block returns -1.
            var exitCode = Error;
            try
            {
                // Created before the help check, so even a -help run creates the folder; the
                // finally block then deletes it.
                if (!Directory.Exists(ExtractDir))
                {
                    Directory.CreateDirectory(ExtractDir);
                }

                // Help wins over unknown flags: "-help -x" prints help and returns 0.
                if (HelpFlag(args))
                {
                    PrintHelp();
                    return Success;
                }

                if (UnknownFlag(args))
                {
                    Console.WriteLine("Unknown Flag.\n");
                    PrintHelp();
                    return Error;
                }
                
                _logFlag = LogFlag(args);
                if (_logFlag)
                {
                    // Opened before any installer runs so their progress is recorded; an existing
                    // setup.log is overwritten.
                    _writer = new StreamWriter(Path.Combine(ExtractDir,"setup.log"));
                }

                _silentFlag = RunSilent(args);
                _noIum = NoIum(args);

                // -3.1 together with -noium is rejected; otherwise _noIum is forced on so the 4.0
                // step skips the update manager. For example, "-3.1 -silent" runs the 3.1
                // installer with "-s", then the 4.0 installer with "-silent -noium".
                if (Run3_1(args))
                {
                    if(_noIum)
                    {
                        Console.WriteLine("Invalid flag combination.\n");
                        PrintHelp();
                        return Error;
                    }
                    _noIum = true;
                    exitCode = Install3_1_And4();
                }
                else
                {
                    exitCode = Install4();
                }
                
            }
            catch (Exception ex)
            {
                // The message is only recorded when -log was given, and exitCode stays Error.
                Log(ex.Message);
            }
            finally
            {
                // With logging on, the folder is kept so setup.log remains readable after exit;
                // otherwise the whole folder is removed recursively.
                if (_logFlag)
                {
                    _writer?.Close();
                }
                else if(Directory.Exists(ExtractDir))
                {
                    Directory.Delete(ExtractDir, true);
                }
            }
            return exitCode;
        }

        
        /// <summary>
        /// Prints out the command line arguments for the installer 
        /// </summary>
        private static void PrintHelp()
        {

            Console.WriteLine("Installs the Intel(R) Small Business Advantage (Intel(R) SBA) application.");
            Console.WriteLine("By default the 4.0 version of Intel(R) SBA will be installed along");
            Console.WriteLine("with Intel(R) Update Manager\n");
            Console.WriteLine("EldaRia.exe [-log] [-silent] [-3.1] [-noium]");
            Console.WriteLine("-log      ---   Writes a log file to \"%temp%/SBATemp/setup.log\"");
            Console.WriteLine("-silent   ---   Installs software without user interaction.");
            Console.WriteLine("-3.1      ---   Installs Intel(R) SBA 3.1 and Intel(R) SBA 4.0");
            Console.WriteLine("-noium    ---   Installs Intel(R) SBA 4.0 without Intel(R) Update Manager.");
            Console.WriteLine("                Cannot be used with -3.1 flag.");
            Console.WriteLine("Press the any key to continue...");
            Console.ReadKey();
        }

        /// <summary>
        /// Checks to see if the command line arguments lists to print out the help screen
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <returns>true if print out help screen</returns>
        private static bool HelpFlag(IEnumerable<string> args)
        {
            // Each check scans every argument with a culture-aware, case-insensitive compare, so
            // "-HELP" also matches.
            return args.Any(arg => arg.Equals("-help", StringComparison.CurrentCultureIgnoreCase));
        }

        static bool UnknownFlag(IEnumerable<string> args)
        {
            // True when some argument matches none of the five flags. An empty argument list gives
            // false, so running with no arguments does the default 4.0 install.
            return args.Any(arg => !arg.Equals("-help", StringComparison.CurrentCultureIgnoreCase) && 
                                   !arg.Equals("-log", StringComparison.CurrentCultureIgnoreCase) && 
                                   !arg.Equals("-silent", StringComparison.CurrentCultureIgnoreCase) &&
                                   !arg.Equals("-noium", StringComparison.CurrentCultureIgnoreCase) &&
                                   !arg.Equals("-3.1", StringComparison.CurrentCultureIgnoreCase)
                                   );
        }

        private static bool NoIum(IEnumerable<string> args)
        {
            return args.Any(arg => arg.Equals("-noium", StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Checks to see if silent flag is passed in the command line arguments
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <returns>true if silent flag is passed, false otherwise</returns>
        private static bool RunSilent(IEnumerable<string> args)
        {
            return args.Any(arg => arg.Equals("-silent", StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Checks to see if log flag is passed in the command line arguments
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <returns>true if -log flag is passed, false otherwise</returns>
        private static bool LogFlag(IEnumerable<string> args)
        {
            return args.Any(arg => arg.Equals("-log", StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Checks to see if -3.1 flag is passed in the command line arguments
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <returns>true if the -3.1 flag is passed, false otherwise</returns>
        private static bool Run3_1(IEnumerable<string> args)
        {
            return args.Any(arg => arg.Equals("-3.1", StringComparison.CurrentCultureIgnoreCase));
        }
        
        /// <summary>
        /// Installs SBA 3.1 then SBA 4.0.  If SBA 4.0 should fail then SBA 3.1 is uninstalled
        /// </summary>
        private static int Install3_1_And4()
        {     
            // If 3.1 fails, 4.0 is never attempted, so there is nothing to roll back.
            var exitCode = Install3_1();
            if (exitCode != Success)
            {
                Console.WriteLine("SBA 3.1 failed to install; Exiting!");
                return exitCode;
            }

            exitCode = Install4();
            if (exitCode != Success)
            {
                Console.WriteLine("SBA 4.0 failed to install; Uninstalling SBA 3.1 then exiting!");
                // A failed 4.0 install is answered by removing 3.1; the returned code stays the
                // 4.0 install's.
                UninstallSBA3_1();
            }
            return exitCode;
        }

        /// <summary>
        /// Runs the executable in a new process
        /// </summary>
        /// <param name="filename">name of the installer process</param>
        /// <param name="fileData">byte data to extract to filename</param>
        /// <param name="startArguments">arguments to pass to the installer</param>
        /// <returns>Exit code of the installer process, Error if an error occurred</returns>
        private static int ExecuteInstaller(string filename, byte[] fileData, string startArguments)
        {
            // The installer bytes are written to this path and run through "cmd.exe /C name args"
            // in a hidden window. Because the working directory is ExtractDir, the bare file name
            // resolves to the extracted copy.
            var file = Path.Combine(ExtractDir, filename);
            try
            {
                var procStart = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    WorkingDirectory = ExtractDir
                };

                // Must happen before the process starts so cmd can find the file.
                File.WriteAllBytes(file, fileData);
                procStart.Arguments = startArguments;

                using (var exeProcess = Process.Start(procStart))
                {
                    if (null == exeProcess)
                    {
                        throw new Exception("Error creating " + filename + " install process");
                    }
                    // Blocks until the installer finishes; with /C, cmd's exit code is the
                    // installer's exit code.
                    exeProcess.WaitForExit();
                    return exeProcess.ExitCode;
                }
            }
            catch (Exception)
            {
                // A failed write, a failed start or the null-process exception all collapse into
                // Error.
                return Error;
            }
            finally
            {
                // The extracted executable is removed whether or not it ran.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
        
        /// <summary>
        /// Installs SBA 3.1
        /// </summary>
        /// <returns>install success or failure code</returns>
        private static int Install3_1()
        {
            // This installer takes "-s" for silent, so with -silent the command becomes "/C
            // Sba3_1.exe -s".
            byte[] setupData = Resources.Sba3_1;
            var fileName = "Sba3_1.exe";
            var arguments = new StringBuilder();
            arguments.Append("/C ");
            arguments.Append(fileName);

            if (_silentFlag)
            {
                arguments.Append(" -s");
            }
            Log("Installing SBA 3.1");
            var exitCode=  ExecuteInstaller(fileName, setupData, arguments.ToString());
            Log("SBA 3.1 Installation Returned Code: " + exitCode);
            return exitCode;
        }

        private static int Install4()
        {
            // Flags are passed through under their own names in a fixed order: silent, noium, log.
            // For example, -log with -silent gives "/C IntelSbaCompanionInstaller.exe -silent
            // -log".
            byte[] setupData = Resources.Companion;
            var fileName = "IntelSbaCompanionInstaller.exe";
            var arguments = new StringBuilder();
            arguments.Append("/C ");
            arguments.Append(fileName);

            if (_silentFlag)
            {
                arguments.Append(" -silent");
            }

            if(_noIum)
            {
                arguments.Append(" -noium");
            }

            if(_logFlag)
            {
                arguments.Append(" -log");
            }
            Log("Installing SBA 4.0");
            var exitCode = ExecuteInstaller(fileName, setupData, arguments.ToString());
            Log("SBA 4.0 Installation Returned Code: " + exitCode);
            return exitCode;
        }

        /// <summary>
        /// Runs the installed uninstaller directly rather than through cmd.exe, adding "-s" when
        /// silent. It returns Error when the uninstaller is not found or no process is created. An
        /// exception from Process.Start is not caught here and reaches Main's catch. The caller
        /// ignores the returned code.
        /// </summary>
        private static int UninstallSBA3_1()
        {
            var exitCode = Error;
            var filename = Get3_1InstallPath();
            if (null == filename)
            {
                Log("Uninstall SBA 3.1 missing install path. Returned Code: " + exitCode);
                return exitCode;
            }
            
            var startInfo = new ProcessStartInfo
            {
                FileName = filename,
                Arguments = _silentFlag ? "-uninstall -s" : "-uninstall"
            };

            Log("Uninstalling SBA 3.1");
            using (var exeProcess = Process.Start(startInfo))
            {
                if (null != exeProcess)
                {
                    exeProcess.WaitForExit();
                    exitCode = exeProcess.ExitCode;
                }
            }
            Log("Uninstall SBA 3.1 Returned Code: " + exitCode);
            return exitCode;
        }

        /// <summary>
        /// Builds the uninstaller path under Program Files and returns null when that file does not
        /// exist.
        /// </summary>
        private static string Get3_1InstallPath()
        {
            var supportFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Intel",
                "Intel(R) Small Business Advantage",
                "uninstall",
                "Setup.exe");

            return !File.Exists(supportFilePath) ? null
                                                 : supportFilePath;
        }
    }
}
