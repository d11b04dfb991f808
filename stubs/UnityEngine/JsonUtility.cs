// Stands in for Unity's JsonUtility, with Unity's serialization rules, handed on to Newtonsoft.Json:
// public fields and [SerializeField] fields only, no properties; [NonSerialized], static, const and readonly fields
// skipped; a field whose class lacks [Serializable], a dictionary, a nullable or a nested container is skipped;
// enums as numbers; FromJson runs the constructor, so fields absent from the text keep their initial values;
// ToJson writes a null string as "", a null array or list as [] and a null [Serializable] object as a fresh one.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>How deep a null object is replaced by a fresh one before the writer stops, as in Unity.</summary>
        const int DepthLimit = 10;

        static readonly JsonSerializer reader = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
        });

        public static string ToJson(object obj)
            => obj == null ? "" : Write(obj, obj.GetType(), 0).ToString(Formatting.None);

        /// <summary>
        /// Unity refuses to build a new MonoBehaviour or other Component from JSON and throws an
        /// ArgumentException, but this stub builds one through Create like any other class, with
        /// its gameObject left unset.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            try
            {
                using var text = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
                if (!text.Read() || text.TokenType != JsonToken.StartObject)
                    throw new ArgumentException("JSON must represent an object type.");
                var value = reader.Deserialize<T>(text);
                while (text.Read())
                    if (text.TokenType != JsonToken.Comment) throw new ArgumentException("JSON parse error: text after the object.");
                return value;
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
        }

        static JToken Write(object value, Type type, int depth)
        {
            if (type == typeof(string)) return new JValue((string)value ?? "");
            if (type.IsEnum) return new JValue(Convert.ToInt64(value));
            if (type.IsPrimitive) return new JValue(value);
            var element = Element(type);
            if (element != null)
            {
                var array = new JArray();
                if (value != null)
                    foreach (var item in (IEnumerable)value) array.Add(Write(item, element, depth + 1));
                return array;
            }
            var written = new JObject();
            if (value == null && depth >= DepthLimit) return written;
            value ??= Create(type);
            foreach (var field in UnityFields.Fields(type))
                written[field.Name] = Write(field.GetValue(value), field.FieldType, depth + 1);
            return written;
        }

        internal static Type Element(Type type)
            => type.IsArray ? type.GetElementType()
             : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;

        internal static object Create(Type type)
            => type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is { } made
             ? made.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);

        sealed class UnityFields : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                contract.OverrideCreator = _ => Create(objectType);
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
                => Fields(type).Select(field =>
                {
                    var property = CreateProperty(field, memberSerialization);
                    property.PropertyName = field.Name;
                    property.Readable = property.Writable = true;
                    property.Ignored = false;
                    return property;
                }).ToList();

            /// <summary>The fields Unity serializes, base class first, each in declaration order.</summary>
            internal static IEnumerable<FieldInfo> Fields(Type type)
            {
                var chain = new Stack<Type>();
                for (var at = type; at != null && at != typeof(object) && at != typeof(Component) && at != typeof(ValueType); at = at.BaseType)
                    chain.Push(at);
                foreach (var at in chain)
                    foreach (var field in at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute))
                            && (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                            && Serializable(field.FieldType, false))
                            yield return field;
            }

            static bool Serializable(Type type, bool inContainer)
            {
                if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
                var element = Element(type);
                if (element != null) return !inContainer && Serializable(element, true);
                return type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly && !type.IsAbstract && !type.IsGenericTypeDefinition
                    && Nullable.GetUnderlyingType(type) == null && !typeof(IEnumerable).IsAssignableFrom(type);
            }
        }
    }
}
