using System;

namespace Ixtelin.Daltevia.Common
{
    /// <summary>
    /// One lazily created instance of T per process, made through T's non-public constructor.
    /// Also used as a base class: class X : Singleton&lt;X&gt; with a private constructor.
    /// </summary>
    public class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }
}
