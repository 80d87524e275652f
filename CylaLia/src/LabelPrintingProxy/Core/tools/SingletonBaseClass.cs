/*
 * Gives each derived type T one lazily built instance, created on the first read of Instance
 * through T's constructor, even a private one, with Lazy's default thread-safe initialization.
 */
using System;

namespace CylaLia.LabelPrintingProxy.Core.tools
{
    public abstract class SingletonBaseClass<T> where T : class
    {

        private static readonly Lazy<T> sInstance = new Lazy<T>(() => CreateInstanceOfT());

        public static T Instance { get { return sInstance.Value; } }

        private static T CreateInstanceOfT()
        {
            return Activator.CreateInstance(typeof(T), true) as T;
        }
    }
}
