// Stands in for the Unity engine: finds the message methods (Awake, Update ...) that the engine
// calls on a MonoBehaviour type by name, whatever their visibility, like Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal sealed class Messages
	{
		private const BindingFlags kFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		private static readonly Dictionary<Type, Messages> sCache = new Dictionary<Type, Messages>();

		/// <summary>
		/// Only these messages are looked up; FixedUpdate, OnGUI and Unity's other messages never
		/// run in this stub.
		/// </summary>
		public MethodInfo Awake;
		public MethodInfo OnEnable;
		public MethodInfo Start;
		public MethodInfo Update;
		public MethodInfo LateUpdate;
		public MethodInfo OnDisable;
		public MethodInfo OnDestroy;
		public MethodInfo OnApplicationQuit;

		public static Messages For(Type type)
		{
			lock (sCache)
			{
				Messages m;
				if (!sCache.TryGetValue(type, out m))
				{
					m = new Messages();
					m.Awake = Find(type, "Awake");
					m.OnEnable = Find(type, "OnEnable");
					m.Start = Find(type, "Start");
					m.Update = Find(type, "Update");
					m.LateUpdate = Find(type, "LateUpdate");
					m.OnDisable = Find(type, "OnDisable");
					m.OnDestroy = Find(type, "OnDestroy");
					m.OnApplicationQuit = Find(type, "OnApplicationQuit");
					// A non-void Update or LateUpdate is dropped silently here; Unity logs an
					// error that these can't be coroutines.
					if (m.Update != null && m.Update.ReturnType != typeof(void)) m.Update = null;
					if (m.LateUpdate != null && m.LateUpdate.ReturnType != typeof(void)) m.LateUpdate = null;
					sCache[type] = m;
				}
				return m;
			}
		}

		private static MethodInfo Find(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo method = t.GetMethod(name, kFlags, null, Type.EmptyTypes, null);
				if (method != null && !method.IsGenericMethodDefinition) return method;
			}
			return null;
		}

		/// <summary>A method by name taking no argument, or one argument that fits value.</summary>
		public static MethodInfo FindMethod(Type type, string name, object value)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo method in t.GetMethods(kFlags))
				{
					if (method.Name != name || method.IsGenericMethodDefinition) continue;
					ParameterInfo[] ps = method.GetParameters();
					if (ps.Length == 0) return method;
					if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))) return method;
				}
			}
			return null;
		}
	}
}
