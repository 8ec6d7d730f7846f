using System;
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Lib.Core.Utils
{
    /// <summary>
    /// T needs a public parameterless constructor, because the instance is created with new T().
    /// </summary>
    public class Singleton<T> : Disposable where T:class, IDisposable, new()
    {
		public static T Inst
		{
			get
			{
				return SingletonCreator.Instance;
			}
		}

    	/// <summary>
    	/// The old instance is disposed before the replacement is built. References fetched earlier
    	/// still point at the disposed object.
    	/// </summary>
    	public static void RecreateSingleton()
    	{
			Singleton<T>.Inst.Dispose();
			SingletonCreator.RecreateSingleton();
    	}

        // Nested static class forces static to be lazy. Must call accessor to init
        // Use Singleton<Instance>.Inst replace Instance.Inst for singleton access
        private static class SingletonCreator
        {
            /// <summary>
            /// Stores reference to a client log instance, user for debug logging.
            /// </summary>
            private static Logger log = Log.GetLoggerForClass(typeof(Singleton<T>.SingletonCreator));

            /// <summary>
            /// Runs only when SingletonCreator is first touched, that is, on the first Inst access,
            /// so creation is lazy.
            /// </summary>
            private static T sInstance = new T();
            internal static T Instance
            {
                get
                {
                    return sInstance;
                }
            }

            internal static void RecreateSingleton()
            {
                log.Info("Recreating singleton type: ", typeof(T).FullName);
                sInstance = new T();
            }
        }
    }
}
