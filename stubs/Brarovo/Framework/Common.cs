// Stand-in for the maker's shared framework (Brarovo.Framework.Common): only the members that the parts call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brarovo.Framework.Common
{
    public class BrarovoException : Exception
    {
        public BrarovoException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Hands out log4net loggers.
    /// </summary>
    public sealed class LogFactory
    {
        public static LogFactory Instance { get; } = new LogFactory();

        public log4net.ILog GetLogger(Type type) => log4net.LogManager.GetLogger(type);
    }

    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; }

        public T2 Second { get; }
    }

    public static class Tuples
    {
        public static Pair<T1, T2> Pair<T1, T2>(T1 first, T2 second) => new Pair<T1, T2>(first, second);
    }

    /// <summary>
    /// Enters a lock of a ReaderWriterLockSlim; disposing the result leaves it.
    /// </summary>
    public static class ReaderWriterLockSlimExtensions
    {
        public static IDisposable ReadLock(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterReadLock();
            return new Exit(rwLock.ExitReadLock);
        }

        public static IDisposable UpgradeableReadLock(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterUpgradeableReadLock();
            return new Exit(rwLock.ExitUpgradeableReadLock);
        }

        public static IDisposable WriteLock(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterWriteLock();
            return new Exit(rwLock.ExitWriteLock);
        }

        private sealed class Exit : IDisposable
        {
            private Action exit;

            public Exit(Action exit)
            {
                this.exit = exit;
            }

            public void Dispose()
            {
                exit?.Invoke();
                exit = null;
            }
        }
    }

    public static class StringJoinExtensions
    {
        public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);

        public static string Join<T>(this IEnumerable<T> items, string separator, Func<T, string> selector) =>
            string.Join(separator, items.Select(selector));
    }
}
