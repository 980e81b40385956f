namespace SbaCommon.Plugins
{
    /// <summary>
    /// Starting and stopping are left to the host that calls these members.
    /// </summary>
    public interface IServicePlugin : IPluginBase
    {
        /// <summary>
        ///     Plugin State
        /// </summary>
        PluginState State { get; }

        /// <summary>
        ///     Starts the plugin
        /// </summary>
        void Start(bool setupforTest);

        /// <summary>
        ///     Stops the plugin
        /// </summary>
        void Stop();

        /// <summary>
        ///     Unconfigures the plugin (for upgrade)
        /// </summary>
        void Unconfigure(string loginToken);

    }
}
