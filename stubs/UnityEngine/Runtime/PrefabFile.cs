// Stands in for the Unity engine: prefab assets that hold a settings component, as Resources loads
// them. The engine's prefab files aren't read here; a resource file with the extension .prefab is
// JSON that names one component type and the serialized fields (public or [SerializeField]) to set:
//     { "component": "Lib.Engine.Params.AudioEventParams", "fields": { "Name": "SILENT" } }
// Resources.Load turns it into a prefab GameObject (an asset: outside the scene and never awake)
// holding that component; the serialized fields that aren't given get the engine's values (an empty
// array or List, "" for a string, a new [Serializable] class or struct filled the same way, up to the
// engine's nesting limit; engine objects stay null), and then the component gets OnAfterDeserialize
// as after the engine's load. Values are JSON numbers, strings, booleans, arrays (arrays and lists)
// and objects (serializable classes and structs, Vector2, Color32 and the like by their fields);
// enums by name or number.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
	internal static class PrefabFile
	{
		private const BindingFlags kFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		private const int kMaxDepth = 7;
		private static readonly JsonSerializerOptions sValueOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

		/// <summary>The prefab that the file describes, or null if it names no component type that is loaded.</summary>
		public static GameObject Load(string file)
		{
			using (JsonDocument json = JsonDocument.Parse(File.ReadAllBytes(file)))
			{
				string typeName = json.RootElement.GetProperty("component").GetString();
				Type type = FindType(typeName);
				if (type == null || !typeof(Component).IsAssignableFrom(type))
				{
					Debug.LogError("Resources: " + file + " names no component type: " + typeName);
					return null;
				}
				GameObject prefab = GameObject.NewAsset(Path.GetFileNameWithoutExtension(file));
				Component component = prefab.AddComponent(type);
				EngineValue(component, type, 0);
				JsonElement fields;
				if (json.RootElement.TryGetProperty("fields", out fields))
				{
					SetFields(component, type, fields, file, 0);
				}
				ISerializationCallbackReceiver receiver = component as ISerializationCallbackReceiver;
				if (receiver != null) receiver.OnAfterDeserialize();
				return prefab;
			}
		}

		private static Type FindType(string name)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type type = assembly.GetType(name);
				if (type != null) return type;
			}
			return null;
		}

		private static void SetFields(object target, Type type, JsonElement fields, string file, int depth)
		{
			foreach (JsonProperty property in fields.EnumerateObject())
			{
				FieldInfo field = FindSerializedField(type, property.Name);
				if (field == null)
				{
					Debug.LogError("Resources: " + file + ": " + type.Name + " has no serialized field " + property.Name);
					continue;
				}
				field.SetValue(target, Read(property.Value, field.FieldType, file, depth + 1));
			}
		}

		private static FieldInfo FindSerializedField(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				FieldInfo field = t.GetField(name, kFields);
				if (field != null) return IsSerialized(field) ? field : null;
			}
			return null;
		}

		private static bool IsSerialized(FieldInfo field)
		{
			return !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false) && (field.IsPublic || field.IsDefined(typeof(SerializeField), true));
		}

		/// <summary>Whether the engine serializes a field of the type: a primitive, enum, string or engine object, a [Serializable] class or struct of the game's or the engine's that isn't abstract or generic, or an array or List of one of these.</summary>
		private static bool IsSerializedType(Type type, bool inCollection)
		{
			Type element = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>) ? type.GetGenericArguments()[0] : null;
			if (element != null) return !inCollection && (!type.IsArray || type.GetArrayRank() == 1) && IsSerializedType(element, true);
			if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
			return type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !type.IsGenericType && !typeof(Delegate).IsAssignableFrom(type) && type.Assembly != typeof(object).Assembly;
		}

		/// <summary>value, or where it is null the engine's value for a serialized field of the type: an empty array or List, "", a new serializable class or struct; a class's or struct's own serialized fields get the same, to the nesting limit.</summary>
		private static object EngineValue(object value, Type type, int depth)
		{
			if (depth > kMaxDepth || !IsSerializedType(type, false) || value == null && typeof(Object).IsAssignableFrom(type)) return value;
			if (value == null)
			{
				if (type == typeof(string)) return "";
				if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
				value = New(type);
			}
			for (Type t = type; t != null && t.Assembly != typeof(Object).Assembly && t.Assembly != typeof(object).Assembly; t = t.BaseType)
			{
				foreach (FieldInfo field in t.GetFields(kFields))
				{
					if (IsSerialized(field)) field.SetValue(value, EngineValue(field.GetValue(value), field.FieldType, depth + 1));
				}
			}
			return value;
		}

		private static object New(Type type)
		{
			return type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
				? RuntimeHelpers.GetUninitializedObject(type)
				: Activator.CreateInstance(type, true);
		}

		private static object Read(JsonElement value, Type type, string file, int depth)
		{
			if (value.ValueKind == JsonValueKind.Null) return EngineValue(type.IsValueType ? Activator.CreateInstance(type) : null, type, depth);
			if (type.IsArray)
			{
				Array array = Array.CreateInstance(type.GetElementType(), value.GetArrayLength());
				int i = 0;
				foreach (JsonElement item in value.EnumerateArray()) array.SetValue(Read(item, type.GetElementType(), file, depth), i++);
				return array;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
			{
				IList list = (IList)Activator.CreateInstance(type);
				foreach (JsonElement item in value.EnumerateArray()) list.Add(Read(item, type.GetGenericArguments()[0], file, depth));
				return list;
			}
			if (value.ValueKind != JsonValueKind.Object) return value.Deserialize(type, sValueOptions);
			// A serializable class or struct: its default constructor and the engine's values, then the given fields.
			object target = EngineValue(New(type), type, depth);
			SetFields(target, type, value, file, depth);
			return target;
		}
	}
}
