using UnityEngine;
using System.IO;
using System;
using System.Text;
using Lib.Core.Components;

public class ImageProcessing : TaldevexBehaviour {

	/// <summary>
	/// Makes a square by trimming the longer side equally from both ends. An already square texture
	/// is returned as the same instance; otherwise a new RGB24 texture without mipmaps is built.
	/// </summary>
	public static Texture2D SquareCropAndCenterImage( Texture2D tex )
	{
		// early out if image is already square
		if( tex.width == tex.height )
		{
			return tex;
		}
		else // decide which side to crop
		{
			int col = 0;
			int row = 0;
			int diff = Mathf.Abs( tex.width - tex.height );
			// Half the difference, rounded down. For 640x480: diff 160, offset 80, so columns
			// 80..559 are kept. An odd difference drops the extra pixel from the far edge.
			int newDimensions = Mathf.FloorToInt( diff / ( float ) 2 );
			int loopDimension = tex.width;

			Texture2D newTex;

			if( tex.width > tex.height )
			{
				// crop left and right edges to match height
				newTex = new Texture2D( tex.height, tex.height, TextureFormat.RGB24, false );
				col += newDimensions;
				loopDimension = tex.height;
			}
			else
			{
				// crop top and bottom to match width
				newTex = new Texture2D( tex.width, tex.width, TextureFormat.RGB24, false );
				row += newDimensions;
			}

			for( int i = 0; i < loopDimension; i++ )
			{
				for( int j = 0; j < loopDimension; j++ )
				{
					// Only one of col and row is nonzero, and it skips the trimmed margin.
					newTex.SetPixel( i, j, tex.GetPixel( i + col, j + row ) );
				}
			}
			newTex.Apply();

			return newTex;
		}
	}

	// Creates a high quality scaled image
	// Scales the image to be the dimension listed as the target
	public static Texture2D ScaleTexture( Texture2D source, int targetWidth, int targetHeight )
	{
		// early out if scaling isn't needed
		if( source.width == targetWidth && source.height == targetHeight )
		{
			return source;
		}

		Texture2D result = new Texture2D( targetWidth, targetHeight, source.format, true );

		Color[] rpixels = result.GetPixels( 0 );
		float incX = 1.0f / targetWidth;
		float incY = 1.0f / targetHeight;
		for( int px = 0; px < rpixels.Length; px++ )
		{
			// Turns the flat index into column and row, then into a normalised coordinate. With
			// width 4, px 6 is column 2, row 1, giving u = 0.5 and v = 1/targetHeight.
			rpixels[ px ] = source.GetPixelBilinear( incX * ( ( float ) px % targetWidth ), incY * ( ( float ) Mathf.Floor( px / targetWidth ) ) );
		}
		result.SetPixels( rpixels, 0 );
		result.Apply();

		return result;
	}

	// Encodes a provided texture2d to a png encoded byte array
	public static byte[] TextureToPNG( Texture2D tex )
	{
		return tex.EncodeToPNG();
	}

	// saves a byte array with provided filename
	public static bool WriteBytesToDisk( string filename, byte[] data )
	{
		Debug.Log( "Writing file to: " + Application.dataPath + "/" + filename );
		// Overwrites any existing file. Exceptions propagate, so the true result only means no
		// exception was thrown.
		File.WriteAllBytes( Application.dataPath + "/" + filename, data );
		return true;
	}

	// Encodes a byte array to Base 64 string
	public static byte[] EncodeByteArrayToBase64( byte[] data )
	{
		// The result is the UTF-8 bytes of the base64 text, not the raw input bytes.
		string base64String = System.Convert.ToBase64String( data );
		return UTF8Encoding.UTF8.GetBytes( base64String );
	}

	public static Texture2D Base64StringToTexture2D( string data, int width, int height )
	{
		byte[] imageBytes = System.Convert.FromBase64String( data );

		// Create and load an image
		Texture2D tex = new Texture2D( width, height );
		tex.LoadImage( imageBytes ); // extends original texture dimensions!
		return tex;
	}
}
