using System;
using System.Collections.Generic;
using System.Reflection;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Core.Data
{
	/// <summary>
	/// Knows how to make an empty instance of every concrete ISerializable class of the game, by
	/// full type name, so a reader can rebuild objects whose type is only known from the data.
	/// A class with a NOOP constructor is made through it; others through their parameterless
	/// constructor.
	/// </summary>
	public class SerializbleTypes : Singleton<SerializbleTypes>
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(SerializbleTypes));

		private Dictionary<string, CreateSerializableInstance> mFactories = new Dictionary<string, CreateSerializableInstance>();

		public void Init()
		{
			mFactories.Clear();
			Type[] types;
			try
			{
				types = typeof(SerializbleTypes).Assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				types = Array.FindAll(e.Types, t => t != null);
			}

			foreach (Type type in types)
			{
				if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters || !typeof(ISerializable).IsAssignableFrom(type))
				{
					continue;
				}
				CreateSerializableInstance factory = MakeFactory(type);
				if (factory != null)
				{
					mFactories[type.FullName] = factory;
				}
			}
			log.Info("Registered serializable types: ", mFactories.Count);
		}

		/// <summary>
		/// A new, not yet serialized instance of the named type, or null for an unknown name.
		/// </summary>
		public ISerializable Create(string typeName)
		{
			CreateSerializableInstance factory;
			if (!mFactories.TryGetValue(typeName, out factory))
			{
				log.Error("Unknown serializable type: ", typeName);
				return null;
			}
			return factory();
		}

		private static CreateSerializableInstance MakeFactory(Type type)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			ConstructorInfo noop = type.GetConstructor(flags, null, new Type[] { typeof(NOOP) }, null);
			if (noop != null)
			{
				return () => (ISerializable)noop.Invoke(new object[] { new NOOP() });
			}
			ConstructorInfo plain = type.GetConstructor(flags, null, Type.EmptyTypes, null);
			if (plain != null)
			{
				return () => (ISerializable)plain.Invoke(null);
			}
			return null;
		}
	}
}
