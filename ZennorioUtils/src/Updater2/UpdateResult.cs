namespace Zennorio.Updater2
{
    /// <summary>
    /// What the update dialog ended with.
    /// </summary>
    public enum UpdateResult
    {
        /// <summary>The user closed the dialog or skipped the version; nothing was started.</summary>
        Cancelled,
        /// <summary>The installer was downloaded and started; the program should exit.</summary>
        Started,
        /// <summary>The user skipped this version earlier, so no dialog was shown.</summary>
        Silent,
    }
}
