namespace Lanvato.Core.Utils.ProcessMgr
{
    /// <summary>
    /// GameProcess is what HasLaunchGameProcess looks for; SevenZip marks processes created by
    /// SevenZipHelper.
    /// </summary>
    public enum ProcessType
    {
        Normal,
        GameProcess,
        SevenZip,
    }
}
