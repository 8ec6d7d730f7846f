/*
 * Serializes and deserializes protobuf-net objects through a caller-supplied TypeModel, either as
 * a whole buffer or as a run of messages each preceded by a base-128 varint length.
 * EncodeDelimited writes that prefix; DecodeDelimited reads it through ReadHeader, returns null
 * until the whole message has arrived, then deserializes it and replaces the caller's stream with
 * one holding only the leftover bytes. With compression on, the payload's first byte flags whether
 * the rest is zlib-compressed.
 */
using System;
using System.IO;

using ProtoBuf;
using ProtoBuf.Meta;
using Ionic.Zlib;

namespace Lib.Core.Utils
{
    public static class ProtoBufferUtils
    {
        public static byte[] Encode<T>( TypeModel model, T encodeObj ) where T : class
        {
            using( MemoryStream stream = new MemoryStream() )
            {
                Encode<T>( model, stream, encodeObj );
                // ToArray copies only the written bytes, not the whole internal buffer.
                return stream.ToArray();
            }
        }

		public static void Encode<T>( TypeModel model, Stream stream, T encodeObj ) where T : class
        {
            using( ProtoWriter writer = new ProtoWriter( stream, model, null ) )
            {
				model.Serialize( writer, encodeObj );
            }
        }

        public static void EncodeDelimited<T>( TypeModel model, MemoryStream stream, T encodeObj ) where T : class
        {
            // Field number 0 with Base128 writes just the varint length before the message, the
            // form ReadHeader parses.
            model.SerializeWithLengthPrefix( stream, encodeObj, typeof( T ), PrefixStyle.Base128, 0, null );
        }

        public static T Decode<T>( TypeModel model, byte[] data ) where T : class
        {
            using( var stream = new MemoryStream( data ) )
            {
                return Decode<T>( model, stream );
            }
        }

        public static T Decode<T>( TypeModel model, Stream stream ) where T : class
        {
            using( ProtoReader reader = new ProtoReader( stream, model, null ) )
            {
                return model.Deserialize( reader, null, typeof( T ) ) as T;
            }
        }

        public static T DecodeMessage<T>( TypeModel model, MemoryStream stream, bool useCompression = false ) where T : class
        {
            // GetBuffer exposes the underlying array, which can be longer than the data, so reads
            // below are bounded by stream.Length and start at index 0 whatever the Position.
            byte[] data = stream.GetBuffer();

            MemoryStream dataStream;
            if( useCompression )
            {
                // first byte of payload is whether or not it was compressed
                if( data[ 0 ] == 1 )
                {
                    // Example: Length 10 with flag 1 copies bytes 1 to 9 into a 9-byte array
                    // before inflating.
                    byte[] compressed = new byte[ (int)stream.Length - 1 ];
                    Array.Copy( data, 1, compressed, 0, compressed.Length );
                    dataStream = new MemoryStream( ZlibStream.UncompressBuffer( compressed ) );
                }
                else
                {
                    // Any flag other than 1 means the rest is parsed in place, without a copy.
                    dataStream = new MemoryStream( data, 1, (int)stream.Length - 1 );
                }
            }
            else
                dataStream = stream;

            return model.Deserialize( new ProtoReader( dataStream, model, null ), null, typeof( T ) ) as T;
        }

        /// <summary>
        /// HeaderLength counts the prefix bytes; -1 in both fields means the prefix is absent or
        /// incomplete.
        /// </summary>
        struct Header
        {
            internal int HeaderLength;
            internal int PayloadLength;
        }

        // Decode a message, including the length and header info, returns null if not enough data to decode in stream buffer
        public static T DecodeDelimited<T>( TypeModel model, ref MemoryStream stream, bool useCompression = false ) where T : class
        {
            Header h = ReadHeader( stream );
            if( -1 == h.HeaderLength )
                return null;

            // A compressed payload needs at least its flag byte, or the slices below would start
            // past the payload.
            if( useCompression && h.PayloadLength < 1 )
                throw new ProtoException( "Message payload is missing its compression flag" );

            // Message not fully received: null, and the stream is left as it was; the long cast
            // keeps the sum from overflowing int.
            if( stream.Length < (long)h.HeaderLength + h.PayloadLength )
                return null;
            int offset = h.HeaderLength + h.PayloadLength;

            byte[] data = stream.GetBuffer();
            MemoryStream dataStream;
            if( useCompression )
            {
                // first byte of payload is whether or not it was compressed
                if( data[ h.HeaderLength ] == 1 )
                {
                    byte[] compressed = new byte[ h.PayloadLength - 1 ];
                    Array.Copy( data, h.HeaderLength + 1, compressed, 0, compressed.Length );
                    dataStream = new MemoryStream( ZlibStream.UncompressBuffer( compressed ) );
                }
                else
                {
                    dataStream = new MemoryStream( data, h.HeaderLength + 1, h.PayloadLength - 1 );
                }
            }
            else
                dataStream = new MemoryStream( data, h.HeaderLength, h.PayloadLength );

            T obj = model.Deserialize( new ProtoReader( dataStream, model, null ), null, typeof( T ) ) as T;

    		// Example: Length 20 with a 2-byte header and 12-byte payload keeps the last 6 bytes;
    		// Write leaves Position at the end.
    		MemoryStream newStream = new MemoryStream();
			newStream.Write( data, offset, (int)stream.Length - offset );
			stream = newStream;
            return obj;
        }

        static Header ReadHeader( MemoryStream data )
        {
            if( data.Length == 0 )
                return new Header { HeaderLength = -1, PayloadLength = -1 };
            int pos = 0;
            byte[] byteData = data.GetBuffer();
            int shift = 0;
            long val = 0;
            // Each byte adds its low 7 bits at the next shift and a set high bit means another
            // follows, e.g. 0xAC 0x02 gives 44 + 256 = 300 with HeaderLength 2.
            while( pos < data.Length )
            {
                // A sixth byte would reach shift 35, beyond any 32-bit length.
                if( shift > 28 )
                    throw new ProtoException( "Message length prefix is too long" );

                val += (long)(byteData[ pos ] & 0x7F) << shift;
                shift += 7;

                if( (byteData[ pos ] & 0x80) == 0 )
                {
                    // Five bytes can reach 35 bits; the long accumulator holds that so the range
                    // check sees it.
                    if( val > int.MaxValue )
                        throw new ProtoException( "Message length prefix is out of range" );
                    return new Header { HeaderLength = pos + 1, PayloadLength = (int)val };
                }

                pos++;
            }

            // Bytes ran out with the continuation bit still set, so the prefix is incomplete.
            return new Header { HeaderLength = -1, PayloadLength = -1 };
        }
    }
}
