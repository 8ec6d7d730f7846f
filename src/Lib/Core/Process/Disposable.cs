using System;
using System.Collections.Generic;
using Lib.Core.Components;
using UnityEngine;

namespace Lib.Core.Process
{
    /// <summary>
    /// Base class for plain objects with an explicit lifetime. Dispose marks the object disposed;
    /// overrides release their own resources and call base.Dispose. Calls made on a disposed object's
    /// methods are skipped by Call.Process, and the static helpers below treat it like null.
    /// </summary>
    public class Disposable : IDisposable
    {
        private bool mIsDisposed = false;

        public virtual bool IsDisposed
        {
            get { return mIsDisposed; }
        }

        public virtual void Dispose()
        {
            mIsDisposed = true;
        }

        public static bool IsNullOrDisposed(Disposable obj)
        {
            return obj == null || obj.IsDisposed;
        }

        /// <summary>
        /// A destroyed Unity component compares equal to null, so it counts as disposed too.
        /// </summary>
        public static bool IsNullOrDisposed(TaldevexBehaviour obj)
        {
            return obj == null || obj.IsDisposed;
        }

        public static bool IsAlive(Disposable obj)
        {
            return !IsNullOrDisposed(obj);
        }

        /// <summary>
        /// Disposes obj if it is set and clears the reference, so a second call does nothing.
        /// </summary>
        public static void SafeDispose<T>(ref T obj) where T : class, IDisposable
        {
            var toDispose = obj;
            obj = null;
            if (toDispose != null)
            {
                toDispose.Dispose();
            }
        }

        /// <summary>
        /// Disposes every entry of the list that is set and clears the reference to the list.
        /// </summary>
        public static void SafeDispose<T>(ref List<T> list) where T : class, IDisposable
        {
            var toDispose = list;
            list = null;
            SafeDisposeAndClear(toDispose);
        }

        /// <summary>
        /// Disposes every entry of the array that is set and clears the reference to the array.
        /// </summary>
        public static void SafeDispose<T>(ref T[] array) where T : class, IDisposable
        {
            var toDispose = array;
            array = null;
            if (toDispose != null)
            {
                for (int i = 0; i < toDispose.Length; ++i)
                {
                    if (toDispose[i] != null)
                    {
                        toDispose[i].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Destroys the game object if it still exists and clears the reference.
        /// </summary>
        public static void SafeDispose(ref GameObject obj)
        {
            SafeDisposeGameObject(ref obj);
        }

        /// <summary>
        /// Disposes every entry of the list that is set, then empties the list.
        /// </summary>
        public static void SafeDisposeAndClear<T>(List<T> list) where T : class, IDisposable
        {
            if (list == null)
            {
                return;
            }
            for (int i = 0; i < list.Count; ++i)
            {
                if (list[i] != null)
                {
                    list[i].Dispose();
                }
            }
            list.Clear();
        }

        /// <summary>
        /// Destroys the game object if it still exists and clears the reference.
        /// </summary>
        public static void SafeDisposeGameObject(ref GameObject obj)
        {
            var toDestroy = obj;
            obj = null;
            if (toDestroy != null)
            {
                UnityEngine.Object.Destroy(toDestroy);
            }
        }

        /// <summary>
        /// Destroys the game object that holds the component and clears the reference.
        /// </summary>
        public static void SafeDisposeGameObject<T>(ref T obj) where T : Component
        {
            var toDestroy = obj;
            obj = null;
            if (toDestroy != null)
            {
                UnityEngine.Object.Destroy(toDestroy.gameObject);
            }
        }
    }

    public static class DisposableExtensions
    {
        /// <summary>
        /// Lets a field be disposed through itself: mField.SafeDispose(ref mField).
        /// </summary>
        public static void SafeDispose<T>(this T self, ref T obj) where T : class, IDisposable
        {
            Disposable.SafeDispose(ref obj);
        }

        public static bool IsNullOrDisposed(this Disposable obj)
        {
            return Disposable.IsNullOrDisposed(obj);
        }

        public static bool IsNullOrDisposed(this TaldevexBehaviour obj)
        {
            return Disposable.IsNullOrDisposed(obj);
        }

        public static bool IsAlive(this Disposable obj)
        {
            return Disposable.IsAlive(obj);
        }
    }
}
