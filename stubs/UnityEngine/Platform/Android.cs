// Stands in for the Unity engine: the Android Java bridge. There is no Java VM in this player, so a
// Java object or class holds only its class name; calls do nothing and return the type's default.
using System;

namespace UnityEngine
{
	public delegate void AndroidJavaRunnable();

	public class AndroidJavaObject : IDisposable
	{
		private readonly string mClassName;

		public AndroidJavaObject(string className, params object[] args)
		{
			mClassName = className;
		}

		public void Call(string methodName, params object[] args)
		{
		}

		public ReturnType Call<ReturnType>(string methodName, params object[] args) { return default(ReturnType); }

		public void CallStatic(string methodName, params object[] args)
		{
		}

		public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) { return default(ReturnType); }

		public FieldType GetStatic<FieldType>(string fieldName) { return default(FieldType); }

		/// <summary>The JNI reference: none without a Java VM.</summary>
		public IntPtr GetRawObject() { return IntPtr.Zero; }

		public void Dispose()
		{
		}

		public override string ToString() { return mClassName; }
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className)
		{
		}
	}

	public class AndroidJNIHelper
	{
		public static bool debug { get; set; }

		/// <summary>Copies a Java array; with no Java VM there is no array to read.</summary>
		public static ArrayType ConvertFromJNIArray<ArrayType>(IntPtr array) { return default(ArrayType); }
	}
}
