namespace Lanvato.Core.Utils.SevenZ
{
    /// <summary>
    /// TarGZ is a member of its own, not a combination of Tar and GZ.
    /// </summary>
    public enum ZipType
    {
        SevenZ,
        Zip,
        Tar,
        GZ,
        TarGZ,
    }
}
