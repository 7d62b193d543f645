namespace BrameMex.AppKit.Setup
{
    /// <summary>
    /// Groups for setup checks.
    /// </summary>
    public enum SetupGroup
    {
        Needed,
        Optional,
        Updates,
        Information,

        // The names the program's setup check and its window use: each one lands in a group
        // the window lists.
        Required = Needed,
        Files = Needed,
        Maintenance = Updates,
        System = Updates,
        Voice = Optional,
        Info = Information,
        Output = Information,
        Other = Information,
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

        // The names the program uses. Ok must stay apart from Problem and Missing, and Unknown
        // apart from Partial, for the view model's switches.
        Pass = Ready,
        Ok = Ready,
        Required = Needed,
        Missing = Needed,
        Partial = Needed,
        Outdated = OutOfDate,
        Problem = OutOfDate,
        Unknown = WorksWithout,
    }
}
