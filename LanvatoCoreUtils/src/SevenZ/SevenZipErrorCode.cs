namespace Lanvato.Core.Utils.SevenZ
{
    /// <summary>
    /// Local codes beside 7z's own exit codes; SevenZipCodeHelper holds their messages.
    /// </summary>
    public enum SevenZipErrorCode
    {
        Success = 0,
        Unkown = -1,
        DolnotAdmin = -2,
        FileNotExist = -3,
        Cancel = -4,
        ExeNotExist = -5,
        ZipNotAllFile = -7,
        InstanceIsWorking = -8,
    }
}
