namespace CalleVia.Utils
{
    /// <summary>
    /// Outcome of UpdateManager.CheckUpdate: no newer version, a newer optional one, or a newer one
    /// that must be installed.
    /// </summary>
    public enum UpdateResult
    {
        No,
        NoWithNew,
        Yes
    }
}
