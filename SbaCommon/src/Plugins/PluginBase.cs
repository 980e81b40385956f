/*
 * Base for plugins, holding a name fixed at construction and the UI description a host reads:
 * addresses for full, compact, docked and home-tile views, labels, a tooltip, and flags for which
 * views exist. Derived classes set these through protected setters; outside code can only read
 * them.
 */
namespace SbaCommon.Plugins
{
    public abstract class PluginBase
    {
        private readonly string _name;

        protected PluginBase(string name)
        {
            _name = name;
        }

        #region Properties
        public string Name
        {
            get { return _name; }
        }

        public string DisplayUri { get; protected set; }

        public string CompactUri { get; protected set; }

        public string DockedUri { get; protected set; }

        public string HomeScreenTileUri { get; protected set; }

        public string ToolTip { get; protected set; }

        public string MenuItemLabel { get; protected set; }

        public string ContextMenuItemLabel { get; protected set; }


        public bool HasFullUi { get; protected set; }

        public bool HasCompactUi { get; protected set; }

        public bool HasDockedUi { get; protected set; }

        #endregion
    }
}
