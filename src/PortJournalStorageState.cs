namespace AlbeTec
{
    /// <summary>
    /// Lifecycle states for the journal store, from unloaded to disposed.
    /// </summary>
    public enum PortJournalStorageState
    {
        Unloaded,
        Fresh,
        Ready,
        SaveFailed,
        Protected,
        BindingBlocked,
        Disposed,
        Missing = Unloaded
    }

    public enum PortJournalViewSource
    {
        None,
        Primary,
        /// <summary>
        /// The view can draw from a backup preview instead of the primary.
        /// </summary>
        BackupPreview,
        UnsavedMemory,
        Empty = None,
        ReadableStorage = None
    }
}
