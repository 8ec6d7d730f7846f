#if !UNITY_WEBGL
namespace Game.Comms.Combat
{
    using Ionic.Zlib;
    using Lib.Core.Logging;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using System;
    using System.IO;
    using UnityEngine;

    public sealed class BattleReplayStream : Disposable, IBattleStateListener
    {
        // Constants
        const uint HEADER_SIZE = 24;
        const uint KEY_FRAME_DESC_SIZE = 8;
        static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BattleReplayStream));


        // Internal Members
        System.Collections.Generic.List<game.combat.comms.BattleState> mPendingBattleStates;
        WWW mRequest;
        Call<bool> mOnCompleted;

        string mReplayName;
        ReplayHeaderData mReplayHeader;
        ReplayKeyframeData[] mKeyFrameData;

        VCProto mProtoBuffSerialiser = new VCProto();
        

        // C# 7 supports tuples, so define this as a value type to avoid allocations since we use it for a temp variable
        private struct ReplayHeaderData
        {
            public bool   Valid;
            public uint   Version;
            public uint   Duration;
            public uint   Frames;
            public uint   KeyFrames;
            public uint   KeyFrameInterval;
            public byte   Compression;
            public byte   Reserve1;
            public byte   Reserve2;
            public byte   Reserve3;
        }

        // C# 7 supports tuples, so define this as a value type to avoid allocations since we use it for a temp variable
        private struct ReplayKeyframeData
        {
            public uint TimeOffset;
            public uint FrameOffset;
        }
        


        // Constructor & Destructor
        public BattleReplayStream()
        {
            mReplayHeader.Valid = false;
        }

        public override void Dispose()
        {
            base.Dispose();

            SafeDispose(ref mRequest);

            mOnCompleted = null;
        }


        // Public Properties
        public string ReplayId { get { return (mReplayName != null) ? mReplayName : String.Empty; } }
        public long LastMessageTimestamp { get { return OSTime.GetUTCTimeMilli(); } }
        public int NumQueuedStates { get { return (mPendingBattleStates != null) ? mPendingBattleStates.Count : 0; } }
        public int NumStatesInSocketBuffer { get { return 0; } }
        public game.combat.comms.BattleState NextBattleState { get { DebugUtils.Break("Next Battle State should not be called in replay mode"); return null; } }
        
        public game.combat.comms.BattleState GetBattleState( int index ) { return mPendingBattleStates[ index ]; }
        public uint CalculateQueuedTime(uint serverTime) { uint queuedTime = 0; foreach (game.combat.comms.BattleState battleState in mPendingBattleStates) { queuedTime += battleState.time; } return queuedTime; }


        // Public Methods
        public void LoadReplay( string filename, long timeOffset, Call<bool> onCompleted, bool secure = true )
        {
            mPendingBattleStates = new System.Collections.Generic.List<game.combat.comms.BattleState>();

            mReplayName = filename;
            mReplayHeader.Valid = false;
            mOnCompleted = onCompleted;

            string replayPath = (filename[0] == '/') ? filename : StringUtil.EmptyStringBuilder.Append(Singleton<Config>.Inst.AWS_TARGET_BUCKET).Append('/').Append(filename).ToString();
            string protocol   = secure ? "https://" : "http://";
            string replayUrl  = StringUtil.EmptyStringBuilder.Append(protocol).Append(Singleton<Config>.Inst.AWS_ROOT_URL).Append(replayPath).ToString();

            mRequest = new WWW( replayUrl );
        }
        
        bool ReadReplayHeader( System.IO.MemoryStream stream, System.IO.BinaryReader reader )
        {
            try
            {
                mReplayHeader.Version           = reader.ReadUInt32();
                mReplayHeader.Duration          = reader.ReadUInt32();
                mReplayHeader.Frames            = reader.ReadUInt32();
                mReplayHeader.KeyFrames         = reader.ReadUInt32();
                mReplayHeader.KeyFrameInterval  = reader.ReadUInt32();
                mReplayHeader.Compression       = reader.ReadByte();
                mReplayHeader.Reserve1          = reader.ReadByte();
                mReplayHeader.Reserve2          = reader.ReadByte();
                mReplayHeader.Reserve3          = reader.ReadByte();
                mReplayHeader.Valid             = true;
            }
            catch (Exception e)
            {
                log.Remote( "CRITICAL.BattleReplayStream", "readHeader: Failed to read header: ", e );
                mReplayHeader.Valid = false;
                return false;
            }

            return true;
        }

        bool ReadKeyframeData( System.IO.MemoryStream stream, System.IO.BinaryReader reader )
        {
            if (!mReplayHeader.Valid || mReplayHeader.KeyFrames == 0)
            {
                return false;
            }

            if (mReplayHeader.Version == 1)
            {
                mKeyFrameData = new ReplayKeyframeData[mReplayHeader.KeyFrames];
                try
                {
                    for (int keyframeIndex = 0; keyframeIndex < mReplayHeader.KeyFrames; ++keyframeIndex)
                    {
                        ReplayKeyframeData keyframe;
                        keyframe.TimeOffset  = reader.ReadUInt32();
                        keyframe.FrameOffset = reader.ReadUInt32();

                        mKeyFrameData[keyframeIndex] = keyframe;
                    }
                }
                catch (Exception e)
                {
                    log.Remote( "CRITICAL.BattleReplayStream", "readKeyFrameData: Failed to read keyframe data: ", e );
                    mKeyFrameData = null;
                    return false;
                }
            }
            else
            {
                mKeyFrameData   = null;
            }

            return true;
        }

        void ReadAllData( System.IO.MemoryStream stream, System.IO.BinaryReader reader )
        {
            if (mReplayHeader.Compression == 1)
            {
                // If using compression, we have to decode each frame
                while (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    // Read compressed packet length
                    uint compressedLength   = reader.ReadUInt32();
                    // Read raw packet data
                    byte[] packetData       = reader.ReadBytes( (int)compressedLength );

                    // Decompress the packet and ready for reading
                    byte[] uncompressedData = ZlibStream.UncompressBuffer( packetData );
                    MemoryStream uncompressedStream = new MemoryStream(uncompressedData, 0, uncompressedData.Length, false, true);

                    // Decode and consume all battle states in the packet
                    while( true )
                    {
                        game.combat.comms.BattleState state = Lib.Core.Utils.ProtoBufferUtils.DecodeDelimited<game.combat.comms.BattleState>( mProtoBuffSerialiser, ref uncompressedStream, false );
                        if (state == null) { break; }
                        mPendingBattleStates.Add( state );
                    }
                }
            }
            else
            {
                // Just copy the remaining data and decode as it comes
                MemoryStream uncompressedStream = new MemoryStream();
                uncompressedStream.Write(stream.GetBuffer(), (int)stream.Position, (int)(stream.Length - stream.Position));
                uncompressedStream.Position = 0;
                stream = uncompressedStream;

                while (true)
                {
                    game.combat.comms.BattleState state = Lib.Core.Utils.ProtoBufferUtils.DecodeDelimited<game.combat.comms.BattleState>( mProtoBuffSerialiser, ref stream, false );
                    if (state == null) { break; }
                    mPendingBattleStates.Add( state );
                }
            }
        }

        public void Update(float dt)
        {
            if (mRequest != null && mRequest.isDone )
            {
                log.Info( "Replay request completed. Received ", mRequest.bytesDownloaded, " bytes" );

                bool success = string.IsNullOrEmpty( mRequest.error );
                if (success)
                {
                    if (mRequest.bytesDownloaded < HEADER_SIZE)
                    {
                        log.Error( "Replay Header size too small. Replay: [", mReplayName, "], Bytes: [", mRequest.bytesDownloaded, "]" );
                        log.Remote( "CRITICAL.BattleReplayStream", "Header size too small." );
                        success = false;
                    }
                    else
                    {
                        try
                        {
                            byte[]       requestData = mRequest.bytes;
                            MemoryStream stream      = new MemoryStream(requestData, 0, requestData.Length, false, true);
                            BinaryReader reader      = new BinaryReader(stream);

                            success = ReadReplayHeader( stream, reader);
                            
                            if (success && (mRequest.bytesDownloaded < (HEADER_SIZE + KEY_FRAME_DESC_SIZE * mReplayHeader.KeyFrames)))
                            {
                                log.Error( "Keyframe descr size too small: ", mRequest.bytesDownloaded, ", Expected: ", HEADER_SIZE + KEY_FRAME_DESC_SIZE * mReplayHeader.KeyFrames );
                                log.Remote( "CRITICAL.BattleReplayStream", "Keyframe descr size too small");
                                success = false;
                            }
                            else
                            {
                                success = success && ReadKeyframeData( stream, reader );
                            }

                            if (success)
                            {
                                ReadAllData( stream, reader );
                                log.Info( "Loaded ", mPendingBattleStates.Count, " battle states" );
                            }
                        }
                        catch (Exception e)
                        {
                            log.Remote( "CRITICAL.BattleReplayStream", "readData: Failed to read data: ", e );
                            success = false;

                            mPendingBattleStates.Clear();
                            mReplayHeader.Valid = false;
                            mKeyFrameData   = null;
                        }
                    }
                }
                else
                {
                    log.Error( "HTTP error: Battle replay request failed. Replay: ", mReplayName, ", URL: ", mRequest.url, ", Error: ", mRequest.error );
                    log.Remote( "CRITICAL.BattleReplayStream", "HTTP error: Battle replay request failed. Error: ", mRequest.error.Replace(mRequest.url, "{URL}") );
                }
                
                SafeDispose(ref mRequest);

                if (mOnCompleted != null)
                {
                    mOnCompleted.Process( success );
                    mOnCompleted = null;
                }
            }
            else
            {
                // Pump the battle state connection and handle responses
                // Nothing for now since there is no battle server
            }
        }
    }
}
#endif //!UNITY_WEBGL
