namespace SbaCommon.Plugins
{
    /// <summary>
    ///     Plugin state indicates current status.
    /// </summary>
    public enum PluginState
    {
        /// <summary> Plugin encountered error during operation.</summary>
        Error,

        /// <summary> Plugin loaded.</summary>
        Loaded,

        /// <summary> Plugin running.</summary>
        Running,

        /// <summary> Plugin stopped.</summary>
        Stopped
    }
}
