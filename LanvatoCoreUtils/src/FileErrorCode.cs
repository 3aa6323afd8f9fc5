namespace Lanvato.Core.Utils
{
    /// <summary>
    /// Carried by FileResponse; callers detect success only by comparing Code against OK.
    /// </summary>
    public enum FileErrorCode
    {
        OK = 0,
        NotExist,
        TooBig,
        Exception,
        CreateDirFail,
        SpaceNotEnough,
    }
}
