using System.Reflection;
using System.Threading;

namespace Lanvato.Core.Utils{
    /// <summary>
    /// The mutex is held in a static field so it stays owned for the life of the process; a second
    /// process creating the same name gets false.
    /// </summary>
    public class AppMutexHelper{
        public static Mutex AppMutex;
        /// <summary>
        /// Check that the application is not running more than one instance
        /// </summary>
        public static bool CheckAppMutex(){
            var str = Assembly.GetEntryAssembly().GetName().Name;
            bool flag;
            // Creating with initial ownership reports through flag whether this call created the
            // named mutex.
            AppMutexHelper.AppMutex = new Mutex(true, str, out flag);
            return flag;
        }

        /// <summary>
        /// Check that the application is not running more than one instance
        /// </summary>
        /// <param name="appId">Mutex ID to check</param>
        public static bool CheckAppMutex(string appId){
            bool flag;
            AppMutexHelper.AppMutex = new Mutex(true, appId, out flag);
            return flag;
        }
    }
}
