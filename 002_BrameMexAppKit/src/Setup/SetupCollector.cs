namespace BrameMex.AppKit.Setup
{
    public enum SetupGroup
    {
        /// <summary>
        /// Groups for setup checks.
        /// </summary>
        Needed,
        Optional,
        Updates,
        Information,
    }

    /// <summary>
    /// Result status of a single setup check.
    /// </summary>
    public enum SetupStatus
    {
        Ready,
        Needed,
        WorksWithout,
        OutOfDate,
        Info,
        Checking,
    }
}
