/*
 * Holds process-wide constants: the numeric error codes returned by the API, the registry key path
 * read for settings, and two data-folder locations. Both locations end in the same two segments
 * taken from the non-localized string table. The per-user list is rebuilt from the file system on
 * every read, so it reflects the profile folders present at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SbaCommon.Localization;

namespace SbaCommon
{
    ///<summary>
    /// Class defining error codes for SBA API.
    /// These codes are also specified in WCF API doc.
    ///</summary>
    public static class Consts
    {
        /// <summary>
        /// Zero is success and every failure is a distinct negative value, so a caller can test for
        /// any error with result &lt; 0.
        /// </summary>
        public enum ErrorCodes
        {
            Success = 0,
            LoginInvalid = -1,
            NotConfigured = -2,
            Throttled = -3,
            AlreadyConfigured = -4,
            InvalidInput = -5,
            NoService = -6,
            CriticalError = -7
        }

        public const string RegistryRoot = @"SOFTWARE\Intel\SBA Next";

        /// <summary>
        /// Recomputed on each access: the machine-wide application data folder, e.g.
        /// C:\ProgramData, followed by the two resolved segments.
        /// </summary>
        public static string SbaProgramDataFolder => Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            LocalizedUtils.GetMessage(NonLocalizedMessagesId.AppDataPath),
                            LocalizedUtils.GetMessage(NonLocalizedMessagesId.ProgramDataFolderName));

        public static string[] SbaAllUsersDataFolder
        {
            get
            {
                var folders = new List<string>();

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                DirectoryInfo currentAppDataFolderInfo = new DirectoryInfo(appData);

                DirectoryInfo upperAppFolder = currentAppDataFolderInfo;
                // Climbs until the parent is the drive root, leaving currentAppDataFolderInfo at
                // the profiles folder and upperAppFolder at the current user's profile. Example:
                // C:\Users\A\AppData\Roaming stops with current C:\Users and upper C:\Users\A.
                while (currentAppDataFolderInfo.Parent != null && currentAppDataFolderInfo.Parent.Name != currentAppDataFolderInfo.Root.Name)
                {
                    upperAppFolder = currentAppDataFolderInfo;
                    currentAppDataFolderInfo = currentAppDataFolderInfo.Parent;
                }

                // If either folder is missing, no entries are added and an empty array is
                // returned.
                if (currentAppDataFolderInfo.Exists && upperAppFolder.Exists)
                {
                    var dirs = currentAppDataFolderInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
                    foreach (var directoryInfo in dirs)
                    {
                        // Grafts the current user's relative tail onto each sibling profile: in
                        // the example, C:\Users\B plus \AppData\Roaming gives
                        // C:\Users\B\AppData\Roaming. Every top-level directory gets an entry,
                        // whether or not that tail exists in it.
                        var parentFolder = directoryInfo.FullName + appData.Substring(upperAppFolder.FullName.Length);

                        var programDataFolder = Path.Combine(parentFolder,
                            LocalizedUtils.GetMessage(NonLocalizedMessagesId.AppDataPath),
                            LocalizedUtils.GetMessage(NonLocalizedMessagesId.ProgramDataFolderName));

                        folders.Add(programDataFolder);
                    }
                }

                return folders.ToArray();
            }
        }
    }
}
