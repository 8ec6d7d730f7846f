using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Data;
using Lib.Core.Math;

namespace Lib.Core.Data
{
	/// <summary>
	/// Interface for serializers
	/// </summary>
	/// <see cref="SerializerUtil"/>
	public interface ISerializer
	{
		//ISerializer base type interface
		int SerializeInt(int param);
		/// <summary>
		/// Each call takes the value and returns one, so a single Serialize method can both write
		/// and read. Assign the result back, e.g. x = s.SerializeInt(x), and use IsReader where the
		/// two paths must differ.
		/// </summary>
		uint SerializeUInt(uint param);
		bool SerializeBool(bool param);
		byte SerializeByte(byte param);
		float SerializeFloat(float param);
		string SerializeString(string param);
		bool IsReader();
		Vector2 SerializeVec2(Vector2 param);
		Vector3 SerializeVec3(Vector3 param);
		Vector4 SerializeVec4(Vector4 param);
		Rect SerializeRect(Rect param);
		/// <summary>
		/// The N overloads return an int and work on an array the caller already has.
		/// </summary>
		int SerializeArrayOfString(string[] array, int N);
		string[] SerializeArrayOfString(string[] array);
		int SerializeArrayOfInt(int[] array, int N);
		int SerializeArrayOfFloat(float[] array, int N);
		byte[] SerializeArrayOfBytes(byte[] array);
		Vector4[] SerializeArrayOfVector4(Vector4[] array);
		KeyValuePair<string, string>[] SerializeArrayOfKeyValuePairs(KeyValuePair<string, string>[] array);
		List<Vector4> SerializeBasicList(List<Vector4> list);
		List<int> SerializeBasicList(List<int> list);
		List<float> SerializeBasicList(List<float> list);
		List<string> SerializeBasicList(List<string> list);
		/// <summary>
		/// The same for a list whose element type is named at the call: int, float, string or Vector4.
		/// </summary>
		List<T> SerializeBasicList<T>(List<T> list);

		//complex type interface
		ISerializable SerializeClass(ISerializable obj);

		//only create objects who serialize to non-null, and only up to n, and don't modify past n
		T[] SerializeArrayOfClasses<T>( T[] array ) where T : ISerializable, new();
		/// <summary>
		/// This overload has no new() constraint, so it cannot create elements and works only on
		/// the array passed in.
		/// </summary>
		int SerializeArrayOfClasses<T>( T[] array, int count ) where T : ISerializable;

		List<T> SerializeList<T>(List<T> list) where T : ISerializable;

		Dictionary<string, V> SerializeDictionary<V>( Dictionary<string, V> dict ) where V : ISerializable;
		Dictionary<string, string> SerializeDictionary( Dictionary<string, string> dict );
	}


}
