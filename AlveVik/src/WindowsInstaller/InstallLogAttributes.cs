namespace WindowsInstaller
{
    /// <summary>
    /// MSI's logging levels
    /// </summary>
    public enum InstallLogAttributes
    {
        /// <summary>
        /// Create a new log with this name, or append the existing one
        /// </summary>
        Append = 1,

        /// <summary>
        /// Flush each write to the log immediately
        /// </summary>
        FlushEachLine = 2,
    }
}
