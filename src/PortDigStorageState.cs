namespace AlbeTec
{
    /// <summary>
    /// Lifecycle states for the dig store, including a state for a sync still pending.
    /// </summary>
    public enum PortDigStorageState
    {
        Unloaded,
        Fresh,
        Ready,
        SaveFailed,
        SyncPending,
        Protected,
        BindingBlocked
    }

    public enum PortDigViewSource
    {
        None,
        Primary,
        BackupPreview,
        /// <summary>
        /// The view can draw from memory that is not yet stored.
        /// </summary>
        PendingMemory,
        Fresh = None,
        Default = None,
        Current = None
    }

    /// <summary>
    /// Phases of a display change as it is applied, confirmed or reverted.
    /// </summary>
    public enum PortDisplayPhase119 { Idle, Applying, Confirming, Reverting, RestoreFailed }
    public enum PortDisplayPreset119
    {
        Window720,
        Window900,
        Borderless,
        Window = Window720
    }
    public enum PortDisplayStoreStatus119 { Missing, Ready, Protected }
}
