/*
 * Small shared helpers: a marker attribute, a class whose static constructor names the Akavache
 * SQLite blob cache type, a stack-based reuse pool, a repeating async timer and a pixel/inch
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CylaTro
{
    [Preserve]
    public static class LinkerPreserve
    {
        static LinkerPreserve()
        {
            // This throws on type initialization, so any access to LinkerPreserve fails with a
            // TypeInitializationException wrapping this exception.
            throw new Exception(typeof(Akavache.Sqlite3.SQLitePersistentBlobCache).FullName);
        }
    }

    public class PreserveAttribute : Attribute
    { }

    #region catalyze-utils

    public class ObjectFactory<T>
    {
        private readonly Func<T> _createInstanceFunc;

        private readonly Stack<T> _items = new Stack<T>();

        public ObjectFactory(Func<T> createInstanceFunc) =>
            _createInstanceFunc = createInstanceFunc;

        /// <summary>
        /// The most recently Put item is reused first, and the factory delegate is called only when
        /// the pool is empty.
        /// </summary>
        public T Get() => _items.Count == 0 ? _createInstanceFunc() : _items.Pop();

        public void Put(T item) => _items.Push(item);
    }

    public static class Timer
    {
        public static void IntervalAsync(
            Func<Task> callback,
            TimeSpan interval,
            CancellationToken? cancellationToken = null)
        {
            cancellationToken ??= CancellationToken.None;

            var cancelToken = cancellationToken.Value;

            Task.Run(async () =>
            {
                while (!cancelToken.IsCancellationRequested)
                {
                    // The delay comes before each callback, so the first run is one interval after
                    // the call, and each period also includes the callback's own duration. The
                    // interval is truncated to whole milliseconds.
                    await Task.Delay((int)interval.TotalMilliseconds, cancelToken);

                    await callback();
                }
            }, cancelToken);
        }
    }

    public static class Units
    {
        /// <summary>
        /// Divides by 160 and rounds to the nearest whole number with ties to even: 240 px gives
        /// 1.5, then 2, and 80 px gives 0.5, then 0.
        /// </summary>
        public static double PixelsToInches(double pixels) =>
            Math.Round(pixels / 160);

        public static double InchesToPixels(double inches) =>
            Math.Round(inches * 160);
    }

    #endregion
}
