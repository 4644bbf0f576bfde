namespace BootConfigurationData
{
    /// <summary>
    /// The boot entry that a BootConfigManager opened.
    /// </summary>
    internal class BootConfig
    {
        private readonly BcdObject _entry;

        internal BootConfig(BcdObject entry)
        {
            _entry = entry;
        }

        public override string ToString()
        {
            return _entry.Id;
        }
    }
}
