// Stand-in for the PeachPie runtime (Pchp.Core), which NuGet does not serve: the values, ordered arrays, byte strings,
// operators and calls by name that the compiled PHP in src/ uses, with PHP's behaviour.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Pchp.Core
{
    public struct DummyFieldsOnlyCtor { }

    public sealed class PhpTypeAttribute : Attribute
    {
        public PhpTypeAttribute(string name, string file) { }
    }

    public sealed class PhpHiddenAttribute : Attribute { }

    public class Context
    {
        public PhpArray Globals { get; } = new PhpArray();
        public string RootPath { get; set; } = Directory.GetCurrentDirectory();

        // Every class of the stand-ins is declared when it is built, so there is nothing to load.
        public void ExpectTypeDeclared<T>() { }

        // Calls the PHP library function of that name.
        public PhpValue Call(string name, params PhpValue[] args) => new PhpCallback(null, typeof(Context).Assembly.GetTypes()
            .Where(t => t.Namespace == "Pchp.Library")
            .Select(t => t.GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase))
            .First(m => m != null)).Invoke(this, args);
    }

    public sealed class PhpAlias
    {
        public PhpValue Value;

        public PhpAlias(PhpValue value) => Value = value;
    }

    public readonly struct PhpValue
    {
        readonly object value;

        PhpValue(object value) => this.value = value;

        public static readonly PhpValue Null = default, False = new(false);

        public static PhpValue FromClass(object instance) => new(instance);
        public static PhpValue Create(PhpAlias alias) => new(alias);
        internal static PhpValue FromClr(object value) => value is PhpValue v ? v : value is string s ? (PhpValue)s : new PhpValue(value);

        public object Object => value;
        public PhpValue GetValue() => value is PhpAlias alias ? alias.Value : this;
        public PhpValue DeepCopy() => value is PhpArray array ? array.DeepCopy() : this;
        public PhpArray ToArray() => GetValue().value as PhpArray ?? new PhpArray();

        public bool ToBoolean() => GetValue().value switch
        {
            null => false,
            bool b => b,
            long l => l != 0,
            double d => d != 0,
            PhpString s => s.Length > 1 || s.Length == 1 && s.ToString() != "0",
            PhpArray a => a.Count > 0,
            _ => true,
        };

        public string ToString(Context ctx) => GetValue().value switch
        {
            null => "",
            bool b => b ? "1" : "",
            long l => Convert.ToString(l),
            double d => Convert.ToString(d),
            PhpArray => "Array",
            var other => other.ToString(),
        };

        public string AsString(Context ctx) => ToString(ctx);

        public static implicit operator PhpValue(string s) => s == null ? Null : new(new PhpString(s));
        public static implicit operator PhpValue(long l) => new(l);
        public static implicit operator PhpValue(double d) => new(d);
        public static implicit operator PhpValue(bool b) => new(b);
        public static implicit operator PhpValue(PhpArray array) => new(array);
        public static implicit operator PhpValue(PhpString s) => new(s);
        public static explicit operator PhpValue(PhpAlias alias) => new(alias);
    }

    public readonly record struct IntStringKey
    {
        readonly long integer;
        readonly string text;

        public IntStringKey(string key) => text = key;
        IntStringKey(long key) => integer = key;

        internal bool IsInteger => text == null;
        internal long Integer => integer;

        public static explicit operator IntStringKey(long key) => new(key);
        public override string ToString() => text ?? Convert.ToString(integer);
    }

    // A PHP array: values in insertion order under int and string keys.
    public class PhpArray : IEnumerable<KeyValuePair<IntStringKey, PhpValue>>
    {
        readonly OrderedDictionary<IntStringKey, PhpValue> items;
        long nextIndex;

        public PhpArray(int capacity = 0) => items = new(capacity);

        internal PhpArray(IEnumerable<PhpValue> list) : this()
        {
            foreach (var value in list) Append(value);
        }

        public static PhpArray Empty => new();
        public static PhpArray NewEmpty() => new();

        public int Count => items.Count;

        public PhpValue this[IntStringKey key]
        {
            get => GetItemValue(key);
            set
            {
                // A numeric string key such as "5" stays a string key here, so it and the int key
                // 5 become two entries, unlike PHP, which turns "5" into 5.
                items[key] = value;
                if (key.IsInteger && key.Integer >= nextIndex) nextIndex = key.Integer + 1;
            }
        }

        public void Add(IntStringKey key, PhpValue value) => this[key] = value;
        internal void Append(PhpValue value) => this[(IntStringKey)nextIndex] = value;

        public PhpValue GetItemValue(IntStringKey key) => items.TryGetValue(key, out var value) ? value.GetValue() : PhpValue.Null;

        public PhpAlias EnsureItemAlias(IntStringKey key)
        {
            items.TryGetValue(key, out var value);
            if (value.Object is PhpAlias alias) return alias;
            alias = new PhpAlias(value);
            this[key] = PhpValue.Create(alias);
            return alias;
        }

        public PhpArray DeepCopy()
        {
            var copy = new PhpArray(Count) { nextIndex = nextIndex };
            foreach (var (key, value) in items) copy.items[key] = value.DeepCopy();
            return copy;
        }

        /// <summary>
        /// aliasedValues is ignored, so a foreach by reference gets plain values and writing to
        /// them does not change the array, unlike PHP.
        /// </summary>
        public ForeachEnumerator GetForeachEnumerator(bool aliasedValues) => new(items.Values.GetEnumerator());

        public IEnumerator<KeyValuePair<IntStringKey, PhpValue>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public sealed class ForeachEnumerator(IEnumerator<PhpValue> values) : IDisposable
        {
            public bool MoveNext() => values.MoveNext();
            public PhpValue CurrentValue => values.Current;
            public void Dispose() => values.Dispose();
        }
    }

    // A PHP string: bytes, so deflate output and signatures stay intact; text goes in and out as UTF-8.
    public sealed class PhpString
    {
        readonly byte[] bytes;

        internal PhpString(byte[] bytes) => this.bytes = bytes;
        public PhpString(string s) : this(Encoding.UTF8.GetBytes(s)) { }
        public PhpString(PhpString s) : this(s.bytes) { }
        public PhpString(Blob blob) : this(blob.Bytes.ToArray()) { }

        public static implicit operator PhpString(string s) => new(s);
        public static bool IsNull(PhpString s) => s is null;

        public int Length => bytes.Length;
        public byte[] ToBytes(Context ctx) => bytes;
        internal PhpString Substring(int start, int length) => new(bytes.Skip(start).Take(length).ToArray());

        // The leading integer, as PHP reads "05" or " 12abc".
        public long ToLong()
        {
            var s = ToString().TrimStart(' ', '\t', '\n', '\r', '\v', '\f');
            var end = s.Length > 0 && (s[0] == '-' || s[0] == '+') ? 1 : 0;
            while (end < s.Length && char.IsAsciiDigit(s[end])) end++;
            // A string such as "1e3" gives 1 here, and one past the long range gives 0, whereas
            // PHP gives 1000 and PHP_INT_MAX.
            return long.TryParse(s.AsSpan(0, end), out var l) ? l : 0;
        }

        /// <summary>
        /// Bytes that are not valid UTF-8 come out as U+FFFD, so binary data is altered by
        /// ToString, while PHP keeps the bytes.
        /// </summary>
        public override string ToString() => Encoding.UTF8.GetString(bytes);

        public sealed class Blob(int capacity)
        {
            internal readonly List<byte> Bytes = new(capacity);

            public void Add(string s) => Bytes.AddRange(Encoding.UTF8.GetBytes(s));
            public void Add(PhpString s) => Bytes.AddRange(s.bytes);
            public void Add(PhpValue value, Context ctx) => Add(Convert.ToPhpString(value, ctx));
        }
    }

    // A PHP number: an int that turns into a float when it overflows, or a float.
    public readonly struct PhpNumber
    {
        readonly long l;
        readonly double d;
        readonly bool isDouble;

        PhpNumber(long l) => this.l = l;
        PhpNumber(double d) => (this.d, isDouble) = (d, true);

        public static readonly PhpNumber Default = default;

        public long Long => isDouble ? (long)d : l;
        double Double => isDouble ? d : l;

        public static PhpNumber Add(long x, long y) => (PhpNumber)x + y;

        static PhpNumber Arithmetic(PhpNumber x, PhpNumber y, Func<long, long, long> onLongs, Func<double, double, double> onDoubles)
        {
            if (!x.isDouble && !y.isDouble)
            {
                try { return onLongs(x.l, y.l); } catch (OverflowException) { }
            }
            return new(onDoubles(x.Double, y.Double));
        }

        static int Compare(PhpNumber x, PhpNumber y) => x.isDouble || y.isDouble ? x.Double.CompareTo(y.Double) : x.l.CompareTo(y.l);

        public static PhpNumber operator +(PhpNumber x, PhpNumber y) => Arithmetic(x, y, (a, b) => checked(a + b), (a, b) => a + b);
        public static PhpNumber operator -(PhpNumber x, PhpNumber y) => Arithmetic(x, y, (a, b) => checked(a - b), (a, b) => a - b);
        public static PhpNumber operator *(PhpNumber x, PhpNumber y) => Arithmetic(x, y, (a, b) => checked(a * b), (a, b) => a * b);
        public static bool operator <(PhpNumber x, PhpNumber y) => Compare(x, y) < 0;
        public static bool operator >(PhpNumber x, PhpNumber y) => Compare(x, y) > 0;

        public static implicit operator PhpNumber(long l) => new(l);
        public static explicit operator PhpNumber(double d) => new(d);
        public static explicit operator long(PhpNumber n) => n.Long;
        public static explicit operator PhpValue(PhpNumber n) => n.isDouble ? (PhpValue)n.d : n.l;

        public override string ToString() => isDouble ? Convert.ToString(d) : Convert.ToString(l);
    }

    public static class Operators
    {
        public static void PassValue(ref PhpValue value) => value = value.GetValue().DeepCopy();

        // $value[$key] on an array, or the one-byte string at an offset of a string ("" past its end).
        public static PhpValue GetItemValue(PhpValue value, PhpValue key, bool quiet) => value.GetValue().Object switch
        {
            PhpArray array => array.GetItemValue(key.Object is long l ? (IntStringKey)l : new IntStringKey(key.ToString(null))),
            PhpString s => s.Substring((int)(long)key.Object, 1),
            _ => PhpValue.Null,
        };

        public static PhpArray EnsureArray(ref PhpArray array) => array ??= new PhpArray();

        public static string NormalizePath(string path) => path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
    }

    public static class Comparison
    {
        // PHP 8's loose order: numbers and numeric strings compare as numbers, anything else as strings.
        public static int Compare(PhpValue x, PhpValue y)
        {
            var (a, b) = (Number(x), Number(y));
            // Unlike PHP, a bool is compared as 0 or 1 rather than both sides as booleans, null
            // beside a numeric string compares as 0, and two longs beyond 2^53 can compare equal
            // through double.
            return a.HasValue && b.HasValue ? a.Value.CompareTo(b.Value) : string.CompareOrdinal(x.ToString(null), y.ToString(null));
        }

        static double? Number(PhpValue value) => value.GetValue().Object switch
        {
            null => 0,
            bool b => b ? 1 : 0,
            long l => l,
            double d => d,
            PhpString s when double.TryParse(s.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
    }

    public static class StrictComparison
    {
        /// <summary>
        /// Two arrays are identical here only when they are the same instance, whereas PHP's ===
        /// compares their keys, values and order.
        /// </summary>
        public static bool Ceq(PhpValue x, PhpValue y) => x.GetValue().Object is PhpString a
            ? y.GetValue().Object is PhpString b && a.ToBytes(null).AsSpan().SequenceEqual(b.ToBytes(null))
            : Equals(x.GetValue().Object, y.GetValue().Object);
    }

    public static class Convert
    {
        public static PhpString ToPhpString(PhpValue value, Context ctx) => value.GetValue().Object as PhpString ?? new PhpString(value.ToString(ctx));
        public static string ToString(long value) => value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Infinity and NaN come out as "Infinity" and "NaN", whereas PHP prints INF and NAN.
        /// </summary>
        public static string ToString(double value) => value.ToString("G14", CultureInfo.InvariantCulture);
    }

    public static class StrictConvert
    {
        public static PhpString ToPhpString(PhpValue value, Context ctx) => Convert.ToPhpString(value, ctx);
    }

    // A callable: the public method of that name on an object (or, from Context.Call, a library function).
    public sealed class PhpCallback
    {
        readonly object target;
        readonly MethodInfo method;

        internal PhpCallback(object target, MethodInfo method) => (this.target, this.method) = (target, method);

        public static PhpCallback Create(object target, string name) =>
            new(target, target.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase));

        public PhpValue Invoke(Context ctx, params PhpValue[] args)
        {
            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            for (int p = 0, a = 0; p < parameters.Length; p++)
            {
                var type = parameters[p].ParameterType;
                values[p] = type == typeof(Context) ? ctx
                    : a >= args.Length ? parameters[p].DefaultValue
                    : type == typeof(PhpValue) ? args[a++]
                    : type == typeof(PhpArray) ? args[a++].ToArray()
                    : type == typeof(string) ? args[a++].ToString(ctx)
                    : args[a++].Object;
            }
            return PhpValue.FromClr(method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, values, null));
        }
    }
}

namespace Pchp.Core.Reflection
{
    public sealed class PhpTypeInfo
    {
        internal readonly Type Type;

        internal PhpTypeInfo(Type type) => Type = type;
    }

    public static class PhpTypeInfoExtension
    {
        public static PhpTypeInfo GetPhpTypeInfo<T>() => new(typeof(T));
    }
}

namespace Pchp.Core.Utilities
{
    public static class ContextExtensions
    {
        static readonly ThreadLocal<Context> current = new(() => new Context());

        public static Context CurrentContext => current.Value;
    }
}
