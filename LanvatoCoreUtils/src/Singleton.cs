namespace Lanvato.Core.Utils
{
    /// <summary>
    /// One lazily created instance per type, shared by X.Instance and Singleton&lt;X&gt;.Instance.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly System.Lazy<T> m_instance = new System.Lazy<T>(() => new T());

        public static T Instance => m_instance.Value;
    }
}
