// Stands in for the Unity engine: UnityEngine.WWWForm, building a real url-encoded or multipart body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class WWWForm
	{
		private readonly List<string> mNames = new List<string>();
		private readonly List<byte[]> mValues = new List<byte[]>();
		private readonly List<string> mFileNames = new List<string>();
		private readonly List<string> mTypes = new List<string>();
		private readonly string mBoundary;
		private bool mContainsFiles;

		public WWWForm()
		{
			mBoundary = Guid.NewGuid().ToString("N").Substring(0, 24);
		}

		public void AddField(string fieldName, string value)
		{
			// A null value is sent here as an empty field; Unity passes the value straight to
			// Encoding.GetBytes, which throws on null.
			Add(fieldName, Encoding.UTF8.GetBytes(value ?? string.Empty), null, "text/plain; charset=\"utf-8\"");
		}

		public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
		{
			mContainsFiles = true;
			Add(fieldName, contents, fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream");
		}

		private void Add(string name, byte[] value, string fileName, string type)
		{
			mNames.Add(name);
			mValues.Add(value);
			mFileNames.Add(fileName);
			mTypes.Add(type);
		}

		public Dictionary<string, string> headers
		{
			get
			{
				Dictionary<string, string> h = new Dictionary<string, string>();
				h["Content-Type"] = mContainsFiles
					? "multipart/form-data; boundary=\"" + mBoundary + "\""
					: "application/x-www-form-urlencoded";
				return h;
			}
		}

		public byte[] data
		{
			get
			{
				MemoryStream body = new MemoryStream();
				if (!mContainsFiles)
				{
					for (int i = 0; i < mNames.Count; i++)
					{
						if (i > 0) body.WriteByte((byte)'&');
						Write(body, WWW.EscapeURL(mNames[i]) + "=" + WWW.EscapeURL(Encoding.UTF8.GetString(mValues[i])));
					}
					return body.ToArray();
				}
				for (int i = 0; i < mNames.Count; i++)
				{
					Write(body, "--" + mBoundary + "\r\n");
					Write(body, "Content-Type: " + mTypes[i] + "\r\n");
					Write(body, "Content-disposition: form-data; name=\"" + mNames[i] + "\"");
					if (mFileNames[i] != null) Write(body, "; filename=\"" + mFileNames[i] + "\"");
					Write(body, "\r\n\r\n");
					body.Write(mValues[i], 0, mValues[i].Length);
					Write(body, "\r\n");
				}
				Write(body, "--" + mBoundary + "--\r\n");
				return body.ToArray();
			}
		}

		private static void Write(MemoryStream stream, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
