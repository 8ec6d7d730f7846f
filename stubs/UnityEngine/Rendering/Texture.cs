// Stands in for the Unity engine: textures. Nothing is drawn; a texture keeps its size, settings
// and pixels (Texture2D) so reads, writes and PNG encoding work for real.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public enum TextureFormat
	{
		RGB24 = 3,
		RGBA32 = 4
	}

	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public int anisoLevel { get; set; } = 1;
	}

	public class Texture2D : Texture
	{
		// Pixels of each mip level, level 0 first; rows run bottom to top like Unity's.
		private Color32[][] mLevels;
		private int mWidth;
		private int mHeight;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
		{
		}

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			this.format = format;
			Allocate(width, height, mipmap);
		}

		private void Allocate(int width, int height, bool mipmap)
		{
			mWidth = Math.Max(0, width);
			mHeight = Math.Max(0, height);
			int count = 1;
			if (mipmap)
			{
				for (int size = Math.Max(mWidth, mHeight); size > 1; size >>= 1) count++;
			}
			mLevels = new Color32[count][];
			for (int i = 0; i < count; i++) mLevels[i] = new Color32[LevelWidth(i) * LevelHeight(i)];
		}

		private int LevelWidth(int level) { return Math.Max(1, mWidth >> level); }
		private int LevelHeight(int level) { return Math.Max(1, mHeight >> level); }

		public TextureFormat format { get; private set; }

		public override int width { get { return mWidth; } set { } }
		public override int height { get { return mHeight; } set { } }

		public int mipmapCount { get { return mLevels.Length; } }

		/// <summary>A blank texture with the size that an image file's header gives (PNG, GIF); 2x2 otherwise.</summary>
		internal static Texture2D Placeholder(byte[] image)
		{
			int w = 2, h = 2;
			if (image != null && image.Length >= 24 && image[0] == 0x89 && image[1] == 'P' && image[2] == 'N' && image[3] == 'G')
			{
				w = image[16] << 24 | image[17] << 16 | image[18] << 8 | image[19];
				h = image[20] << 24 | image[21] << 16 | image[22] << 8 | image[23];
			}
			else if (image != null && image.Length >= 10 && image[0] == 'G' && image[1] == 'I' && image[2] == 'F')
			{
				w = image[6] | image[7] << 8;
				h = image[8] | image[9] << 8;
			}
			return new Texture2D(w, h);
		}

		public Color GetPixel(int x, int y)
		{
			if (mWidth == 0 || mHeight == 0) return Color.clear;
			// Out-of-range coordinates are always clamped in this stub. Unity clamps or repeats
			// them according to the texture's wrap mode, and that mode is Repeat by default.
			x = Mathf.Clamp(x, 0, mWidth - 1);
			y = Mathf.Clamp(y, 0, mHeight - 1);
			return mLevels[0][y * mWidth + x];
		}

		public void SetPixel(int x, int y, Color color)
		{
			if (x < 0 || y < 0 || x >= mWidth || y >= mHeight) return;
			mLevels[0][y * mWidth + x] = color;
		}

		/// <summary>Bilinear sample at normalized coordinates (wrapping like the default Repeat mode).</summary>
		public Color GetPixelBilinear(float u, float v)
		{
			if (mWidth == 0 || mHeight == 0) return Color.clear;
			float x = u * mWidth - 0.5f;
			float y = v * mHeight - 0.5f;
			int x0 = (int)Math.Floor(x);
			int y0 = (int)Math.Floor(y);
			float fx = x - x0;
			float fy = y - y0;
			Color bottom = Color.Lerp(Wrapped(x0, y0), Wrapped(x0 + 1, y0), fx);
			Color top = Color.Lerp(Wrapped(x0, y0 + 1), Wrapped(x0 + 1, y0 + 1), fx);
			return Color.Lerp(bottom, top, fy);
		}

		private Color Wrapped(int x, int y)
		{
			x = ((x % mWidth) + mWidth) % mWidth;
			y = ((y % mHeight) + mHeight) % mHeight;
			return mLevels[0][y * mWidth + x];
		}

		public Color[] GetPixels() { return GetPixels(0); }

		public Color[] GetPixels(int miplevel)
		{
			Color32[] level = mLevels[miplevel];
			Color[] result = new Color[level.Length];
			for (int i = 0; i < result.Length; i++) result[i] = level[i];
			return result;
		}

		public void SetPixels(Color[] colors, int miplevel)
		{
			Color32[] level = mLevels[miplevel];
			for (int i = 0; i < level.Length && i < colors.Length; i++) level[i] = colors[i];
		}

		public Color32[] GetPixels32() { return GetPixels32(0); }

		public Color32[] GetPixels32(int miplevel) { return (Color32[])mLevels[miplevel].Clone(); }

		public void SetPixels32(Color32[] colors) { SetPixels32(colors, 0); }

		public void SetPixels32(Color32[] colors, int miplevel)
		{
			Array.Copy(colors, mLevels[miplevel], Math.Min(colors.Length, mLevels[miplevel].Length));
		}

		public bool Resize(int width, int height)
		{
			Allocate(width, height, mLevels.Length > 1);
			return true;
		}

		/// <summary>Uploads to the GPU in Unity (there is none here); the mip levels are rebuilt from level 0.</summary>
		public void Apply() { Apply(true); }

		public void Apply(bool updateMipmaps)
		{
			if (!updateMipmaps) return;
			for (int i = 1; i < mLevels.Length; i++)
			{
				Color32[] src = mLevels[i - 1];
				int sw = LevelWidth(i - 1), sh = LevelHeight(i - 1);
				int w = LevelWidth(i), h = LevelHeight(i);
				for (int y = 0; y < h; y++)
				{
					for (int x = 0; x < w; x++)
					{
						int r = 0, g = 0, b = 0, a = 0;
						for (int k = 0; k < 4; k++)
						{
							Color32 c = src[Math.Min(y * 2 + k / 2, sh - 1) * sw + Math.Min(x * 2 + k % 2, sw - 1)];
							r += c.r; g += c.g; b += c.b; a += c.a;
						}
						mLevels[i][y * w + x] = new Color32((byte)(r / 4), (byte)(g / 4), (byte)(b / 4), (byte)(a / 4));
					}
				}
			}
		}

		/// <summary>Reads from the screen; nothing is drawn, so the pixels read are blank.</summary>
		public void ReadPixels(Rect source, int destX, int destY)
		{
			for (int y = 0; y < (int)source.height; y++)
			{
				for (int x = 0; x < (int)source.width; x++)
				{
					SetPixel(destX + x, destY + y, Color.clear);
				}
			}
		}

		/// <summary>Only the size of the image is read; the pixels stay blank.</summary>
		public bool LoadImage(byte[] data)
		{
			Texture2D size = Placeholder(data);
			Resize(size.width, size.height);
			return true;
		}

		/// <summary>A real PNG (8-bit RGBA, stored rows) of the texture's pixels, top row first.</summary>
		public byte[] EncodeToPNG()
		{
			MemoryStream png = new MemoryStream();
			png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);
			byte[] header = new byte[13];
			WriteInt(header, 0, mWidth);
			WriteInt(header, 4, mHeight);
			header[8] = 8;
			// Colour type 6 is RGBA, so every PNG this stub writes has an alpha channel, including
			// one made from an RGB24 texture. Unity encodes an RGB24 texture as a PNG without
			// alpha.
			header[9] = 6;
			WriteChunk(png, "IHDR", header);
			MemoryStream raw = new MemoryStream();
			for (int y = mHeight - 1; y >= 0; y--)
			{
				raw.WriteByte(0);
				for (int x = 0; x < mWidth; x++)
				{
					Color32 c = mLevels[0][y * mWidth + x];
					raw.WriteByte(c.r);
					raw.WriteByte(c.g);
					raw.WriteByte(c.b);
					raw.WriteByte(c.a);
				}
			}
			MemoryStream compressed = new MemoryStream();
			using (ZLibStream z = new ZLibStream(compressed, CompressionLevel.Fastest, true))
			{
				raw.Position = 0;
				raw.CopyTo(z);
			}
			WriteChunk(png, "IDAT", compressed.ToArray());
			WriteChunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		private static void WriteInt(byte[] buffer, int offset, int value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}

		private static void WriteChunk(Stream png, string type, byte[] data)
		{
			byte[] length = new byte[4];
			WriteInt(length, 0, data.Length);
			png.Write(length, 0, 4);
			byte[] typeAndData = new byte[4 + data.Length];
			for (int i = 0; i < 4; i++) typeAndData[i] = (byte)type[i];
			Array.Copy(data, 0, typeAndData, 4, data.Length);
			png.Write(typeAndData, 0, typeAndData.Length);
			byte[] crc = new byte[4];
			WriteInt(crc, 0, (int)Crc32(typeAndData));
			png.Write(crc, 0, 4);
		}

		internal static uint Crc32(byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
			{
				crc ^= b;
				for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
			}
			return crc ^ 0xFFFFFFFF;
		}

		internal override Object CloneObject()
		{
			Texture2D copy = (Texture2D)base.CloneObject();
			copy.mLevels = new Color32[mLevels.Length][];
			for (int i = 0; i < mLevels.Length; i++) copy.mLevels[i] = (Color32[])mLevels[i].Clone();
			return copy;
		}
	}

	public enum RenderTextureFormat
	{
		Default = 7
	}

	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth)
		{
			this.width = width;
			this.height = height;
			this.depth = depth;
		}

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth)
		{
			this.format = format;
		}

		public int depth { get; set; }
		public RenderTextureFormat format { get; set; }

		/// <summary>The texture that rendering would go to (null: the screen).</summary>
		public static RenderTexture active { get; set; }

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
		{
			// Each call here makes a new texture. Unity instead returns a texture from its pool
			// when a released one matches the request.
			return new RenderTexture(width, height, depthBuffer, format);
		}

		public static void ReleaseTemporary(RenderTexture temp)
		{
			if (temp != null) DestroyImmediate(temp);
		}

		public bool useMipMap { get; set; }

		public bool isPowerOfTwo { get; set; }

		// Nothing is drawn, so a texture exists as soon as it is made; Release loses it.
		private bool mCreated = true;

		public bool IsCreated() { return mCreated; }

		public void DiscardContents()
		{
		}

		public void Release()
		{
			mCreated = false;
		}
	}
}
