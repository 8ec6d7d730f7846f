/*
 * Values are read back in the order they were written, so the sequence of calls during a read must
 * match the sequence used when writing, one for one. Each ISerializable's own Serialize drives
 * these calls. SerializeClass builds an instance from the type name in the stream through the
 * SerializbleTypes singleton, then hands it this same reader, so nested objects recurse through
 * one stream position. Strings and four-float vectors go through two private helpers that every
 * method shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lib.Core.Data;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Core.Serialization
{
	/// <summary>
	/// The reading ISerializer over a binary stream: every Serialize call ignores its argument and
	/// returns the next value of the stream. The format is little-endian:
	/// bool and byte take one byte; int, uint and float four; vectors and rects are their floats
	/// in order. A string is a presence bool, then, when present, a 7-bit encoded byte length and
	/// UTF-8 bytes (as BinaryWriter writes them). Arrays, lists and dictionaries start with an int
	/// count, -1 meaning null, and the counted forms that fill a caller's array start with the
	/// count used. A class value is its full type name as a string (null for a null object)
	/// followed by whatever its own Serialize reads.
	/// </summary>
	public class Reader : ISerializer, IDisposable
	{
		private BinaryReader mReader;

		/// <summary>
		/// The stream is read from its current position and is left open on Dispose.
		/// </summary>
		public Reader(Stream stream)
		{
			// UTF-8 is the encoding used to decode the length-prefixed strings that ReadString
			// reads.
			mReader = new BinaryReader(stream, Encoding.UTF8, true);
		}

		public void Dispose()
		{
			// After Dispose mReader is null, so a second Dispose does nothing, while any later
			// Serialize call fails with a NullReferenceException.
			if (mReader != null)
			{
				mReader.Dispose();
				mReader = null;
			}
		}

		public bool IsReader()
		{
			return true;
		}

		public int SerializeInt(int param)
		{
			// Four bytes, little-endian: the bytes 01 00 00 00 read as 1.
			return mReader.ReadInt32();
		}

		public uint SerializeUInt(uint param)
		{
			return mReader.ReadUInt32();
		}

		public bool SerializeBool(bool param)
		{
			return mReader.ReadBoolean();
		}

		/// <summary>
		/// Reads the same single byte as the overload above; any nonzero byte reads as true.
		/// </summary>
		public bool SerializeBool()
		{
			return mReader.ReadBoolean();
		}

		public byte SerializeByte(byte param)
		{
			return mReader.ReadByte();
		}

		public float SerializeFloat(float param)
		{
			return mReader.ReadSingle();
		}

		public string SerializeString(string param)
		{
			return ReadString();
		}

		public Vector2 SerializeVec2(Vector2 param)
		{
			// C# evaluates arguments left to right, so the floats fill x, then y, in stream order.
			return new Vector2(mReader.ReadSingle(), mReader.ReadSingle());
		}

		public Vector3 SerializeVec3(Vector3 param)
		{
			return new Vector3(mReader.ReadSingle(), mReader.ReadSingle(), mReader.ReadSingle());
		}

		public Vector4 SerializeVec4(Vector4 param)
		{
			return ReadVector4();
		}

		public Rect SerializeRect(Rect param)
		{
			return new Rect(mReader.ReadSingle(), mReader.ReadSingle(), mReader.ReadSingle(), mReader.ReadSingle());
		}

		public int SerializeArrayOfString(string[] array, int N)
		{
			// The stored count bounds the loop, not N, so the array must already have at least
			// count slots. A negative count reads nothing and is returned as it is.
			int count = mReader.ReadInt32();
			for (int i = 0; i < count; ++i)
			{
				array[i] = ReadString();
			}
			return count;
		}

		public string[] SerializeArrayOfString(string[] array)
		{
			int count = mReader.ReadInt32();
			// -1 marks a null array, and any negative count is treated the same way.
			if (count < 0)
			{
				return null;
			}
			var result = new string[count];
			for (int i = 0; i < count; ++i)
			{
				result[i] = ReadString();
			}
			return result;
		}

		public int SerializeArrayOfInt(int[] array, int N)
		{
			int count = mReader.ReadInt32();
			for (int i = 0; i < count; ++i)
			{
				array[i] = mReader.ReadInt32();
			}
			return count;
		}

		public int SerializeArrayOfFloat(float[] array, int N)
		{
			int count = mReader.ReadInt32();
			for (int i = 0; i < count; ++i)
			{
				array[i] = mReader.ReadSingle();
			}
			return count;
		}

		public byte[] SerializeArrayOfBytes(byte[] array)
		{
			return SerializeArrayOfBytes();
		}

		public byte[] SerializeArrayOfBytes()
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			// ReadBytes returns fewer than count bytes if the stream ends early, instead of
			// throwing.
			return mReader.ReadBytes(count);
		}

		public Vector4[] SerializeArrayOfVector4(Vector4[] array)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new Vector4[count];
			for (int i = 0; i < count; ++i)
			{
				result[i] = ReadVector4();
			}
			return result;
		}

		public KeyValuePair<string, string>[] SerializeArrayOfKeyValuePairs(KeyValuePair<string, string>[] array)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new KeyValuePair<string, string>[count];
			for (int i = 0; i < count; ++i)
			{
				// The key comes before its value in the stream, and either one may be null.
				string key = ReadString();
				result[i] = new KeyValuePair<string, string>(key, ReadString());
			}
			return result;
		}

		public List<Vector4> SerializeBasicList(List<Vector4> list)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			// The capacity is preset to the stored count, so the adds below never grow the list.
			var result = new List<Vector4>(count);
			for (int i = 0; i < count; ++i)
			{
				result.Add(ReadVector4());
			}
			return result;
		}

		public List<int> SerializeBasicList(List<int> list)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new List<int>(count);
			for (int i = 0; i < count; ++i)
			{
				result.Add(mReader.ReadInt32());
			}
			return result;
		}

		public List<float> SerializeBasicList(List<float> list)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new List<float>(count);
			for (int i = 0; i < count; ++i)
			{
				result.Add(mReader.ReadSingle());
			}
			return result;
		}

		public List<string> SerializeBasicList(List<string> list)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new List<string>(count);
			for (int i = 0; i < count; ++i)
			{
				result.Add(ReadString());
			}
			return result;
		}

		public List<T> SerializeBasicList<T>(List<T> list)
		{
			// Dispatches on T to the typed overloads. The cast through object lets, for example, a
			// List<int> be returned as List<T> once T is int. With T = float, an int count is read
			// and then that many floats.
			if (typeof(T) == typeof(int))
			{
				return (List<T>)(object)SerializeBasicList((List<int>)null);
			}
			if (typeof(T) == typeof(float))
			{
				return (List<T>)(object)SerializeBasicList((List<float>)null);
			}
			if (typeof(T) == typeof(string))
			{
				return (List<T>)(object)SerializeBasicList((List<string>)null);
			}
			if (typeof(T) == typeof(Vector4))
			{
				return (List<T>)(object)SerializeBasicList((List<Vector4>)null);
			}
			// Any other element type throws before a byte is read, so the stream position is
			// unchanged.
			throw new NotSupportedException("No basic list of " + typeof(T).Name);
		}

		/// <summary>
		/// Makes a new object of the type named in the stream and lets it read itself.
		/// </summary>
		public ISerializable SerializeClass(ISerializable obj)
		{
			// A null name, from a presence byte of 0, stands for a null object, and nothing after
			// it is read.
			string typeName = ReadString();
			if (typeName == null)
			{
				return null;
			}
			ISerializable result = Singleton<SerializbleTypes>.Inst.Create(typeName);
			if (result == null)
			{
				// An unknown name stops the read, because the format carries no length for an
				// object's fields, so they cannot be skipped.
				throw new InvalidDataException("Cannot create serialized type " + typeName);
			}
			// The new object reads its own fields through this reader, so nested classes come back
			// through SerializeClass.
			result.Serialize(this);
			return result;
		}

		public T[] SerializeArrayOfClasses<T>(T[] array) where T : ISerializable, new()
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new T[count];
			for (int i = 0; i < count; ++i)
			{
				// Each element carries its own type name, so elements may be of differing
				// subtypes. The cast throws InvalidCastException if the created object is not a T.
				result[i] = (T)SerializeClass(null);
			}
			return result;
		}

		public int SerializeArrayOfClasses<T>(T[] array, int count) where T : ISerializable
		{
			// The stored count decides how many slots, starting at 0, are filled, and it is the
			// value returned.
			int stored = mReader.ReadInt32();
			for (int i = 0; i < stored; ++i)
			{
				array[i] = (T)SerializeClass(null);
			}
			return stored;
		}

		public List<T> SerializeList<T>(List<T> list) where T : ISerializable
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new List<T>(count);
			for (int i = 0; i < count; ++i)
			{
				result.Add((T)SerializeClass(null));
			}
			return result;
		}

		public Dictionary<string, V> SerializeDictionary<V>(Dictionary<string, V> dict) where V : ISerializable
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new Dictionary<string, V>(count);
			for (int i = 0; i < count; ++i)
			{
				string key = ReadString();
				// The indexer lets a repeated key overwrite the earlier value instead of throwing,
				// but a null key throws ArgumentNullException.
				result[key] = (V)SerializeClass(null);
			}
			return result;
		}

		public Dictionary<string, string> SerializeDictionary(Dictionary<string, string> dict)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			var result = new Dictionary<string, string>(count);
			for (int i = 0; i < count; ++i)
			{
				string key = ReadString();
				result[key] = ReadString();
			}
			return result;
		}

		private string ReadString()
		{
			// One presence byte comes first: zero gives null, and nonzero is followed by
			// BinaryReader's 7-bit length prefix and UTF-8 bytes. For example, 01 02 68 69 reads
			// "hi".
			return mReader.ReadBoolean() ? mReader.ReadString() : null;
		}

		private Vector4 ReadVector4()
		{
			// Floats are read in x, y, z, w order.
			return new Vector4(mReader.ReadSingle(), mReader.ReadSingle(), mReader.ReadSingle(), mReader.ReadSingle());
		}
	}
}
