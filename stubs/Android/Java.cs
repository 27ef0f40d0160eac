// Stand-in for the Java.* bindings of Mono.Android: the base object, Long.Signum, Comparator and Locale.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public static class Long
    {
        public static int Signum(long value)
        {
            return Math.Sign(value);
        }
    }
}

namespace Java.Util
{
    public interface IComparator
    {
        int Compare(Java.Lang.Object lhs, Java.Lang.Object rhs);
    }

    public class Locale : Java.Lang.Object
    {
        private readonly string m_szName;

        private Locale(string szName)
        {
            m_szName = szName;
        }

        /// <summary>The device's language, as Java names it (en_GB).</summary>
        public static Locale Default => new Locale(CultureInfo.CurrentCulture.Name.Replace('-', '_'));

        public override string ToString()
        {
            return m_szName;
        }
    }
}
