namespace SbaCommon.Localization
{
    /// <summary>
    /// The non-localized messages identifiers.
    /// </summary>
    /// <remarks>
    /// When adding to this enum, keep these comments in the same order
    /// as the strings in the non localized messages resource file to ensure
    /// that the correct numeric values get mapped to the correct message!
    /// </remarks>
    public enum NonLocalizedMessagesId
    {
        /// <summary>
        /// Values count up from 0 by position; this name also appears in LocalizedMessagesId but
        /// with its own number here.
        /// </summary>
        LocaleSettingError,
        AppDataPath,
        ProgramDataFolderName,
        ServiceDataFileName,
        /// <summary>
        /// Append new members only after this one so existing values keep their numbers.
        /// </summary>
        Hello_HelloServiceReturnValue
    }
}
