namespace SbaCommon.Localization
{
    /// <summary>
    /// The localized messages identifiers.
    /// </summary><remarks>
    /// When adding to this enum, keep these comments in the same order
    /// as the strings in the localized messages resource file to ensure
    /// that the correct numeric values get mapped to the correct message!
    /// </remarks>
    public enum LocalizedMessagesId
    {
        /// <summary>
        /// Values are implicit and count up from 0, and each is paired with a string by position in
        /// the localized resources.
        /// </summary>
        CriticalError,
        ProductName,
        ProductNameWithNoRestrictedMark,
        /// <summary>
        /// Inserting or reordering a member shifts every value after it and breaks the pairing with
        /// the resource strings.
        /// </summary>
        LocaleSettingError,
        UsbBlocker_DeviceBlocked,
        SbaService_Starting,
        SbaService_Started,
        SbaService_Stopping,
        SbaService_Stopped,
        SbaServicePlugins_Starting,
        SbaServicePlugins_Started,
        Uninstaller_NoService_ExitError,
        Uninstaller_Throttled_ExitError,
        Uninstaller_Password_ExitError,
        /// <summary>
        /// Add new members only after this one so the existing numbers stay the same.
        /// </summary>
        Version_String
    }
}
