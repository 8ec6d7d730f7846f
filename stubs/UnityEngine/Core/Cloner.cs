// Stands in for the Unity engine: the copy that Object.Instantiate makes of a GameObject hierarchy.
// Like Unity, it copies each component's serialized fields (public or [SerializeField], arrays,
// lists and [Serializable] classes deeply) and points references into the copied hierarchy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	internal static class Cloner
	{
		private const BindingFlags kFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		private const int kMaxDepth = 10;

		public static GameObject CloneHierarchy(GameObject original, Vector3? position, Quaternion? rotation)
		{
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject copy = CopyStructure(original, null, map);
			copy.name = original.name + "(Clone)";
			if (position.HasValue)
			{
				copy.transform.position = position.Value;
				copy.transform.rotation = rotation.Value;
			}
			foreach (KeyValuePair<Object, Object> pair in map)
			{
				Component source = pair.Key as Component;
				if (source != null && !(source is Transform))
				{
					Notify(source, true);
					CopyFields(source, (Component)pair.Value, map);
				}
			}
			foreach (Object target in map.Values)
			{
				Notify(target, false);
			}
			if (copy.activeInHierarchy)
			{
				copy.HierarchyActivationChanged(true);
			}
			return copy;
		}

		public static Component CloneComponent(Component original, Vector3? position, Quaternion? rotation)
		{
			GameObject copy = CloneHierarchy(original.gameObject, position, rotation);
			int index = original.gameObject.Components.IndexOf(original);
			return copy.Components[index];
		}

		private static void Notify(Object o, bool before)
		{
			ISerializationCallbackReceiver receiver = o as ISerializationCallbackReceiver;
			if (receiver == null) return;
			try
			{
				if (before) receiver.OnBeforeSerialize();
				else receiver.OnAfterDeserialize();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private static GameObject CopyStructure(GameObject original, Transform parentCopy, Dictionary<Object, Object> map)
		{
			GameObject go = new GameObject(original.name);
			go.CopyStateFrom(original);
			map[original] = go;
			map[original.transform] = go.transform;
			go.transform.CopyLocal(original.transform);
			if (parentCopy != null) go.transform.AttachCopy(parentCopy);
			foreach (Component c in original.Components)
			{
				if (c is Transform || c.IsDestroyed) continue;
				Component copy = Component.Create(c.GetType(), go);
				go.Components.Add(copy);
				map[c] = copy;
			}
			for (int i = 0; i < original.transform.childCount; i++)
			{
				CopyStructure(original.transform.GetChild(i).gameObject, go.transform, map);
			}
			return go;
		}

		private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
		{
			for (Type t = source.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				bool engineType = t.Assembly == typeof(Object).Assembly;
				CopyDeclaredFields(t, source, target, map, engineType, 0);
			}
			Behaviour behaviour = source as Behaviour;
			if (behaviour != null) ((Behaviour)target).CopyEnabled(behaviour);
		}

		/// <summary>Copies the fields that t declares; the engine's own components copy all their state.</summary>
		private static void CopyDeclaredFields(Type t, object source, object target, Dictionary<Object, Object> map, bool all, int depth)
		{
			foreach (FieldInfo field in t.GetFields(kFields))
			{
				if (field.IsLiteral) continue;
				if (!all && !IsSerialized(field)) continue;
				object value = field.GetValue(source);
				object copy;
				if (TryCopy(value, field.FieldType, map, depth, out copy))
				{
					field.SetValue(target, copy);
				}
				else if (all)
				{
					field.SetValue(target, value);
				}
			}
		}

		private static bool IsSerialized(FieldInfo field)
		{
			if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
			return field.IsPublic || field.IsDefined(typeof(SerializeField), true);
		}

		private static bool TryCopy(object value, Type type, Dictionary<Object, Object> map, int depth, out object result)
		{
			result = value;
			if (depth > kMaxDepth) return false;
			if (typeof(Object).IsAssignableFrom(type))
			{
				Object o = value as Object;
				Object mapped;
				if (o != null && map.TryGetValue(o, out mapped)) result = mapped;
				return true;
			}
			if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
			if (type.IsArray)
			{
				Type element = type.GetElementType();
				if (value == null || type.GetArrayRank() != 1 || !IsSerializableType(element)) return value == null && IsSerializableType(element);
				Array source = (Array)value;
				Array copy = Array.CreateInstance(element, source.Length);
				for (int i = 0; i < source.Length; i++)
				{
					object item;
					TryCopy(source.GetValue(i), element, map, depth + 1, out item);
					copy.SetValue(item, i);
				}
				result = copy;
				return true;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				Type element = type.GetGenericArguments()[0];
				if (!IsSerializableType(element)) return false;
				if (value == null) return true;
				IList source = (IList)value;
				IList copy = (IList)Activator.CreateInstance(type);
				foreach (object entry in source)
				{
					object item;
					TryCopy(entry, element, map, depth + 1, out item);
					copy.Add(item);
				}
				result = copy;
				return true;
			}
			if (!IsSerializableType(type)) return false;
			// A null field of a [Serializable] class type stays null in this copy; Unity's
			// serializer does not keep null for such classes, so in Unity the clone gets a new
			// instance of that class.
			if (value == null || type.IsValueType && type.Assembly == typeof(Object).Assembly) return true;
			object target = type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
				? RuntimeHelpers.GetUninitializedObject(type)
				: Activator.CreateInstance(type, true);
			for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
			{
				CopyDeclaredFields(t, value, target, map, false, depth + 1);
			}
			result = target;
			return true;
		}

		private static bool IsSerializableType(Type type)
		{
			if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
			if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return true;
			if (type.IsAbstract || type.IsInterface || type.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(type)) return false;
			return type.IsDefined(typeof(SerializableAttribute), false);
		}
	}
}
