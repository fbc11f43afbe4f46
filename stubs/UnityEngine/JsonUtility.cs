// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;
using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// JSON of public instance fields (System.Text.Json underneath), with the serializer's rules: properties,
    /// readonly fields and dictionaries are left out, enums are numbers, missing keys keep the field's
    /// initial value, unknown keys are ignored, and a nested [Serializable] class field is never null after FromJson.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), _options);

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            var obj = JsonSerializer.Deserialize<T>(json, _options);
            FillNested(obj, 0);
            return obj;
        }

        private static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                var f = info.Properties[i].AttributeProvider as FieldInfo;
                if (f == null || f.IsInitOnly || typeof(IDictionary).IsAssignableFrom(f.FieldType))
                    info.Properties.RemoveAt(i);
            }
        }

        private static bool IsNested(Type t)
            => t.IsClass && !t.IsAbstract && t != typeof(string) && t.IsDefined(typeof(SerializableAttribute), false)
               && !typeof(IEnumerable).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null;

        // Creates the nested class objects the JSON left null, as the engine's serializer does (10 levels deep at most).
        private static void FillNested(object obj, int depth)
        {
            if (obj == null || depth > 10 || obj is string || obj is Enum || obj.GetType().IsPrimitive) return;
            if (obj is IList list)
            {
                foreach (var item in list) FillNested(item, depth + 1);
                return;
            }
            foreach (var f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (f.IsInitOnly) continue;
                var value = f.GetValue(obj);
                if (value == null && IsNested(f.FieldType))
                    f.SetValue(obj, value = Activator.CreateInstance(f.FieldType));
                FillNested(value, depth + 1);
            }
        }
    }
}
