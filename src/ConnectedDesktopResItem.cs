namespace ConnectedDesktopDB
{
    /// <summary>
    /// Maps a ConnectedDesktop item to a resource item
    /// </summary>
    internal class ConnectedDesktopResItem
    {
        /// <summary>
        /// Item may be null; callers check m_item rather than the wrapper to detect a missing file.
        /// </summary>
        public ConnectedDesktopResItem(InternalCDXAPI.Item item)
        {
            m_item = item;
        }

        public InternalCDXAPI.Item m_item { get; }
    }
} // end namespace
