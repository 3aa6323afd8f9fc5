namespace Lanvato.Core.Utils
{
    /// <summary>
    /// Lets a caller stop a running operation without knowing its type.
    /// </summary>
    public interface ICancellable
    {
        void Cancel();
    }
}
