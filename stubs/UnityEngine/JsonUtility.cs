// Stand-in for the host engine (UnityEngine.JsonUtility): JSON by the engine's serialization rules, through Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer writer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = EngineContractResolver.Instance,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            Culture = CultureInfo.InvariantCulture
        });

        static readonly JsonSerializer reader = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = EngineContractResolver.Instance,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Culture = CultureInfo.InvariantCulture
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        // Pretty printing indents by 4 spaces.
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
            using (var json = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4, IndentChar = ' ' })
                writer.Serialize(json, obj);
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            try
            {
                using (var json2 = new JsonTextReader(new StringReader(json)))
                    return reader.Deserialize(json2, type) ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    // The engine's rules: instance fields only (public, or private/protected with [SerializeField]; not readonly, not
    // [NonSerialized]) of serializable types; no properties. Null strings, arrays, lists and nested [Serializable]
    // classes are written as "", [] and default objects; object references as {"instanceID":n}.
    sealed class EngineContractResolver : DefaultContractResolver
    {
        public static readonly EngineContractResolver Instance = new EngineContractResolver();
        const int MaxDepth = 10;
        [ThreadStatic] static int depth;

        EngineContractResolver()
        {
            IgnoreSerializableAttribute = true;
            IgnoreSerializableInterface = true;
            IgnoreIsSpecifiedMembers = true;
            IgnoreShouldSerializeMembers = true;
        }

        struct InstanceRef
        {
            public int instanceID;
        }

        static bool IsObjectRef(Type t) => typeof(Object).IsAssignableFrom(t);

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static bool IsSerializable(Type t, bool inCollection = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || IsObjectRef(t)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            Type element = ElementType(t);
            if (element != null) return !inCollection && ElementType(element) == null && IsSerializable(element, true);
            if (t.IsArray || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return t.GetCustomAttribute<SerializableAttribute>() != null;
        }

        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            var chain = new List<Type>();
            for (Type t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            var members = new List<MemberInfo>();
            var names = new HashSet<string>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    // A field whose name a base class already supplied is skipped without any
                    // message. Unity instead logs an error that the same field name is serialized
                    // multiple times.
                    if (!IsSerializable(f.FieldType) || !names.Add(f.Name)) continue;
                    members.Add(f);
                }
            }
            return members;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            var field = (FieldInfo)member;
            property.PropertyName = field.Name;
            property.Readable = true;
            property.Writable = true;
            property.Ignored = false;
            property.ShouldSerialize = null;
            property.DefaultValueHandling = DefaultValueHandling.Include;
            property.NullValueHandling = NullValueHandling.Include;
            property.ValueProvider = new FieldValues(field);
            Type element = ElementType(field.FieldType);
            if (IsObjectRef(field.FieldType) || (element != null && IsObjectRef(element)))
            {
                property.PropertyType = element != null ? typeof(InstanceRef[]) : typeof(InstanceRef);
                property.ShouldDeserialize = _ => false;
            }
            return property;
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            JsonObjectContract contract = base.CreateObjectContract(objectType);
            contract.OnSerializingCallbacks.Add((o, c) => depth++);
            contract.OnSerializedCallbacks.Add((o, c) => depth--);
            return contract;
        }

        // Object contracts for every type that is not a list, so [Serializable] classes that are also collections or
        // convertible to strings are still written field by field.
        protected override JsonContract CreateContract(Type objectType)
        {
            if (objectType.IsPrimitive || objectType.IsEnum || objectType == typeof(string) || ElementType(objectType) != null) return base.CreateContract(objectType);
            if (Nullable.GetUnderlyingType(objectType) != null || objectType == typeof(object)) return base.CreateContract(objectType);
            if (objectType.Namespace != null && objectType.Namespace.StartsWith("System")) return base.CreateContract(objectType);
            return CreateObjectContract(objectType);
        }

        sealed class FieldValues : IValueProvider
        {
            readonly FieldInfo field;

            public FieldValues(FieldInfo field) { this.field = field; }

            public void SetValue(object target, object value) => field.SetValue(target, value);

            public object GetValue(object target)
            {
                object value = field.GetValue(target);
                Type type = field.FieldType;
                if (IsObjectRef(type)) return Ref(value);
                Type element = ElementType(type);
                if (element != null)
                {
                    var items = (IList)value ?? (type.IsArray ? Array.CreateInstance(element, 0) : (IList)Activator.CreateInstance(type));
                    if (!IsObjectRef(element)) return items;
                    var refs = new InstanceRef[items.Count];
                    for (int i = 0; i < refs.Length; i++) refs[i] = Ref(items[i]);
                    return refs;
                }
                if (value != null) return value;
                if (type == typeof(string)) return "";
                if (!type.IsValueType && depth < MaxDepth && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    return Activator.CreateInstance(type, true);
                return null;
            }

            static InstanceRef Ref(object o) => new InstanceRef { instanceID = o is Object u && u != null ? u.GetInstanceID() : 0 };
        }
    }
}
