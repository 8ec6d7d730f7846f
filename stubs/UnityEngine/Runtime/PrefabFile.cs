// Stands in for the Unity engine: prefab assets that hold a settings component, as Resources loads
// them. The engine's prefab files aren't read here; a resource file with the extension .prefab is
// JSON that names one component type and the serialized fields (public or [SerializeField]) to set:
//     { "component": "Lib.Engine.Params.ShapesParams", "fields": { "Shapes": [] } }
// Resources.Load turns it into a prefab GameObject (an asset: outside the scene and never awake)
// holding that component; the fields that aren't given keep their defaults, and then the component
// gets OnAfterDeserialize as after the engine's load. Values are JSON numbers, strings, booleans,
// arrays (arrays and lists) and objects (serializable classes and structs, Vector2, Color32 and the
// like by their fields); enums by name or number.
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
				JsonElement fields;
				if (json.RootElement.TryGetProperty("fields", out fields))
				{
					SetFields(component, type, fields, file);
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

		private static void SetFields(object target, Type type, JsonElement fields, string file)
		{
			foreach (JsonProperty property in fields.EnumerateObject())
			{
				FieldInfo field = FindSerializedField(type, property.Name);
				if (field == null)
				{
					Debug.LogError("Resources: " + file + ": " + type.Name + " has no serialized field " + property.Name);
					continue;
				}
				field.SetValue(target, Read(property.Value, field.FieldType, file));
			}
		}

		private static FieldInfo FindSerializedField(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				FieldInfo field = t.GetField(name, kFields);
				if (field != null)
				{
					bool serialized = !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false) && (field.IsPublic || field.IsDefined(typeof(SerializeField), true));
					return serialized ? field : null;
				}
			}
			return null;
		}

		private static object Read(JsonElement value, Type type, string file)
		{
			if (value.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type.IsArray)
			{
				Array array = Array.CreateInstance(type.GetElementType(), value.GetArrayLength());
				int i = 0;
				foreach (JsonElement item in value.EnumerateArray()) array.SetValue(Read(item, type.GetElementType(), file), i++);
				return array;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
			{
				IList list = (IList)Activator.CreateInstance(type);
				foreach (JsonElement item in value.EnumerateArray()) list.Add(Read(item, type.GetGenericArguments()[0], file));
				return list;
			}
			if (value.ValueKind != JsonValueKind.Object) return value.Deserialize(type, sValueOptions);
			// A serializable class or struct: its default constructor, then the given fields.
			object target = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
				? RuntimeHelpers.GetUninitializedObject(type)
				: Activator.CreateInstance(type, true);
			SetFields(target, type, value, file);
			return target;
		}
	}
}
