/*
 * Holds one shared T per type argument, built by new T() on the first Instance read.
 */
using System;

namespace Velderix.Common.Helpers
{
    public class Singleton<T> where T : class, new()
    {
        private Singleton()
        {
        }

        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first reads still create only one T.
        /// </summary>
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance => instance.Value;
    }
}
