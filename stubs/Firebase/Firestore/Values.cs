// Stand-in for Firebase Firestore: its value types (Timestamp, FieldValue, SetOptions, Source), the
// [FirestoreData]/[FirestoreProperty] attributes, and the conversions between C# objects, the
// store's plain values (null, bool, long, double, string, Timestamp, Dictionary<string, object>,
// List<object>) and the JSON of firestore.json (a Timestamp is {"__timestamp": "<ISO-8601 UTC>"}).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Firebase.Firestore
{
    public enum Source
    {
        Default,
        Server,
        Cache
    }

    public sealed class SetOptions
    {
        private SetOptions() { }

        // Merge the given fields into the document (nested maps merged field by field).
        public static SetOptions MergeAll { get; } = new SetOptions();
    }

    /// <summary>
    /// Takes no settings here, while the SDK's attribute can also say how unknown stored fields are
    /// handled and name a converter type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class FirestoreDataAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class FirestorePropertyAttribute : Attribute
    {
        public FirestorePropertyAttribute() { }

        public FirestorePropertyAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    // A point in time, UTC, in 100 ns steps; the default value is 1970-01-01T00:00:00Z.
    public readonly struct Timestamp : IComparable<Timestamp>, IEquatable<Timestamp>
    {
        private static readonly long EpochTicks = DateTime.UnixEpoch.Ticks;
        private readonly long _ticks;

        private Timestamp(long ticksSinceEpoch) { _ticks = ticksSinceEpoch; }

        public static Timestamp GetCurrentTimestamp() => FromDateTime(DateTime.UtcNow);

        /// <summary>
        /// A Local DateTime is converted to UTC and an Unspecified one is read as if it were UTC
        /// here, while the Firebase SDK expects a DateTime of kind Utc.
        /// </summary>
        public static Timestamp FromDateTime(DateTime dateTime) =>
            new Timestamp((dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime).Ticks - EpochTicks);

        public static Timestamp FromDateTimeOffset(DateTimeOffset dateTimeOffset) => new Timestamp(dateTimeOffset.UtcTicks - EpochTicks);

        public DateTime ToDateTime() => new DateTime(EpochTicks + _ticks, DateTimeKind.Utc);

        public int CompareTo(Timestamp other) => _ticks.CompareTo(other._ticks);

        public bool Equals(Timestamp other) => _ticks == other._ticks;

        public override bool Equals(object obj) => obj is Timestamp other && Equals(other);

        public override int GetHashCode() => _ticks.GetHashCode();

        public override string ToString() =>
            ToDateTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

        internal static Timestamp Parse(string text) =>
            FromDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
    }

    // Sentinels resolved when a write is applied.
    public sealed class FieldValue
    {
        /// <summary>
        /// Only these three sentinels exist here; the SDK's FieldValue also offers ArrayUnion and
        /// ArrayRemove.
        /// </summary>
        internal enum Kind { ServerTimestamp, Delete, Increment }

        internal readonly Kind What;
        internal readonly object Operand;

        private FieldValue(Kind what, object operand) { What = what; Operand = operand; }

        public static FieldValue ServerTimestamp { get; } = new FieldValue(Kind.ServerTimestamp, null);
        public static FieldValue Delete { get; } = new FieldValue(Kind.Delete, null);

        public static FieldValue Increment(long operand) => new FieldValue(Kind.Increment, operand);

        public static FieldValue Increment(double operand) => new FieldValue(Kind.Increment, operand);
    }

    internal static class Values
    {
        // C# value -> store value. Integers become long, floats double, maps Dictionary<string, object>,
        // sequences List<object>, [FirestoreData] objects maps of their [FirestoreProperty] members.
        // FieldValue sentinels are kept for the writer to resolve.
        internal static object ToStore(object value)
        {
            switch (value)
            {
                case null: return null;
                case FieldValue or string or bool or Timestamp: return value;
                case DateTime dateTime: return Timestamp.FromDateTime(dateTime);
                case DateTimeOffset offset: return Timestamp.FromDateTimeOffset(offset);
                case Enum: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case sbyte or byte or short or ushort or int or uint or long or ulong:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case float or double or decimal: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case IDictionary dictionary:
                    var map = new Dictionary<string, object>();
                    foreach (DictionaryEntry entry in dictionary)
                        map[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = ToStore(entry.Value);
                    return map;
                case IEnumerable sequence:
                    var list = new List<object>();
                    foreach (var item in sequence) list.Add(ToStore(item));
                    return list;
            }
            var type = value.GetType();
            if (!type.IsDefined(typeof(FirestoreDataAttribute), true))
                throw new ArgumentException($"Firestore cannot store a {type.FullName} (not a map, list, plain value or [FirestoreData] type)");
            var fields = new Dictionary<string, object>();
            foreach (var (name, member) in Members(type))
                fields[name] = ToStore(member is PropertyInfo property ? property.GetValue(value) : ((FieldInfo)member).GetValue(value));
            return fields;
        }

        // Store value -> an instance of the requested type.
        internal static object FromStore(object value, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null) return value == null ? null : FromStore(value, underlying);
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(object)) return Copy(value);
            if (type.IsEnum)
                return value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            switch (value)
            {
                case Timestamp timestamp when type == typeof(DateTime):
                    return timestamp.ToDateTime();
                case Timestamp timestamp when type == typeof(DateTimeOffset):
                    return new DateTimeOffset(timestamp.ToDateTime());
                case long or double when (type.IsPrimitive && type != typeof(bool) && type != typeof(char)) || type == typeof(decimal):
                    return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                case Dictionary<string, object> map when type.IsDefined(typeof(FirestoreDataAttribute), true):
                    var obj = Activator.CreateInstance(type, true);
                    foreach (var (name, member) in Members(type))
                    {
                        if (!map.TryGetValue(name, out var field)) continue;
                        if (member is PropertyInfo property) property.SetValue(obj, FromStore(field, property.PropertyType));
                        else ((FieldInfo)member).SetValue(obj, FromStore(field, ((FieldInfo)member).FieldType));
                    }
                    return obj;
                case Dictionary<string, object> map when DictionaryValueType(type) is Type valueType:
                    var dictionary = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), valueType));
                    foreach (var entry in map) dictionary[entry.Key] = FromStore(entry.Value, valueType);
                    return dictionary;
                case List<object> list when ListElementType(type) is Type elementType:
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(elementType, list.Count);
                        for (int i = 0; i < list.Count; i++) array.SetValue(FromStore(list[i], elementType), i);
                        return array;
                    }
                    var result = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                    foreach (var item in list) result.Add(FromStore(item, elementType));
                    return result;
            }
            if (type.IsInstanceOfType(value)) return value;
            throw new InvalidCastException($"Cannot convert a stored {value.GetType().Name} to {type.Name}");
        }

        private static IEnumerable<(string name, MemberInfo member)> Members(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var member in t.GetMembers(flags))
                    if ((member is PropertyInfo || member is FieldInfo) && member.GetCustomAttribute<FirestorePropertyAttribute>() is { } attribute)
                        yield return (attribute.Name ?? member.Name, member);
        }

        private static Type DictionaryValueType(Type type)
        {
            if (!type.IsGenericType) return null;
            var definition = type.GetGenericTypeDefinition();
            var args = type.GetGenericArguments();
            bool isMap = definition == typeof(Dictionary<,>) || definition == typeof(IDictionary<,>) || definition == typeof(IReadOnlyDictionary<,>);
            return isMap && args[0] == typeof(string) ? args[1] : null;
        }

        private static Type ListElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (!type.IsGenericType) return null;
            var definition = type.GetGenericTypeDefinition();
            bool isList = definition == typeof(List<>) || definition == typeof(IList<>) || definition == typeof(ICollection<>)
                || definition == typeof(IEnumerable<>) || definition == typeof(IReadOnlyList<>) || definition == typeof(IReadOnlyCollection<>);
            return isList ? type.GetGenericArguments()[0] : null;
        }

        internal static object Copy(object value) => value switch
        {
            Dictionary<string, object> map => map.ToDictionary(entry => entry.Key, entry => Copy(entry.Value)),
            List<object> list => list.Select(Copy).ToList(),
            _ => value
        };

        // A dotted path walks into nested maps ("weekday.open").
        internal static bool TryGetPath(Dictionary<string, object> fields, string path, out object value)
        {
            value = null;
            object current = fields;
            foreach (var part in path.Split('.'))
                if (!(current is Dictionary<string, object> map && map.TryGetValue(part, out current))) return false;
            value = current;
            return true;
        }

        // Firestore's order of types: null, bool, number, timestamp, string, array, map.
        internal static int Rank(object value) => value switch
        {
            null => 0,
            bool => 1,
            long or double => 2,
            Timestamp => 3,
            string => 4,
            List<object> => 5,
            _ => 6
        };

        internal static int Compare(object a, object b)
        {
            int rankA = Rank(a), rankB = Rank(b);
            if (rankA != rankB) return rankA.CompareTo(rankB);
            switch (a)
            {
                case bool x: return x.CompareTo((bool)b);
                case long x when b is long other: return x.CompareTo(other);
                case long or double: return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
                case Timestamp x: return x.CompareTo((Timestamp)b);
                // Strings compare by UTF-16 code units here. Firestore orders them by UTF-8 bytes,
                // and the two orders differ only between surrogate pairs and characters from
                // U+E000 upward.
                case string x: return string.CompareOrdinal(x, (string)b);
                case List<object> x:
                    var y = (List<object>)b;
                    for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
                    {
                        int c = Compare(x[i], y[i]);
                        if (c != 0) return c;
                    }
                    return x.Count.CompareTo(y.Count);
                case Dictionary<string, object> x:
                    var keysA = x.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
                    var mapB = (Dictionary<string, object>)b;
                    var keysB = mapB.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
                    for (int i = 0; i < Math.Min(keysA.Count, keysB.Count); i++)
                    {
                        int c = string.CompareOrdinal(keysA[i], keysB[i]);
                        if (c == 0) c = Compare(x[keysA[i]], mapB[keysB[i]]);
                        if (c != 0) return c;
                    }
                    return keysA.Count.CompareTo(keysB.Count);
            }
            return 0;
        }

        internal static bool Same(object a, object b) => Rank(a) == Rank(b) && Compare(a, b) == 0;

        internal static JToken ToJson(object value) => value switch
        {
            null => JValue.CreateNull(),
            Timestamp timestamp => new JObject { ["__timestamp"] = timestamp.ToString() },
            Dictionary<string, object> map => new JObject(map.Select(entry => new JProperty(entry.Key, ToJson(entry.Value)))),
            List<object> list => new JArray(list.Select(ToJson)),
            _ => new JValue(value)
        };

        internal static object FromJson(JToken token) => token switch
        {
            JObject o when o.Count == 1 && o["__timestamp"] is JValue { Type: JTokenType.String } text => Timestamp.Parse((string)text),
            JObject o => o.Properties().ToDictionary(p => p.Name, p => FromJson(p.Value)),
            JArray a => a.Select(FromJson).ToList(),
            JValue { Type: JTokenType.Integer } v => Convert.ToInt64(v.Value, CultureInfo.InvariantCulture),
            JValue { Type: JTokenType.Float } v => Convert.ToDouble(v.Value, CultureInfo.InvariantCulture),
            JValue { Value: DateTime date } => Timestamp.FromDateTime(date),
            JValue { Value: DateTimeOffset date } => Timestamp.FromDateTimeOffset(date),
            _ => ((JValue)token).Value
        };
    }
}
