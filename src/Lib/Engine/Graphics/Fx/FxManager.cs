/*
 * Owns every live effect object. It creates them from networked projectile states or from internal
 * requests, ticks them each frame, and returns dead ones to shared memory pools. Construction
 * resets state and starts loading all texture atlases under the fxsystem directory in parallel,
 * and OnLoaded fires once they are all in. Effects are tracked in two maps: one keyed by the
 * server projectile id and one keyed by a locally increasing internal id. Effect descriptions are
 * loaded from prefabs on first use and cached by name, and prefab reloads are pushed into live
 * objects. Update double-buffers the object list and defers returning objects to the pools until
 * the whole pass is finished.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

using Game.Params;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.Params;
using Lib.Engine.GameData;

namespace Lib.Engine.Graphics.Fx
{
    //------------------------------------------------------------------------------------------------------------------
    public class FxManager : SyviTia, IAudioPropertyProvider
    {
        //------------------------------------------------------------------------------------------------------------------
        private static Logger                                   log = Log.GetLoggerForClass(typeof(FxManager));

        //------------------------------------------------------------------------------------------------------------------
        #region Public Variables
        #endregion Public Variables
        //------------------------------------------------------------------------------------------------------------------
        public const uint                                   UNUSED_FXOBJECT_ID = 0;
        /// <summary>
        /// Name prefix of atlases and effect ids that belong to the fxsystem directory. It is
        /// stripped when building prefab paths.
        /// </summary>
        public static string                                OLD_FX_SYSTEM_DIR = "fxsystem";
        public static string                                FX_PREFAB_PATH = "GameAssets/FX";

        /// <summary>
        /// Static copies of the isometric view angle, set by SetIso.
        /// </summary>
        public static float                                 ViewAngleSin = 0f;
        public static float                                 ViewAngleRad = 0f;

        /// <summary>
        /// True on the frames where trails should add a new quad. Update recomputes it every frame
        /// based on NewTrailQuadRate.
        /// </summary>
        public static bool                                  ShouldCreateNewTrailQuad = true;
        /// <summary>
        /// Accumulated time-scaled effect time, advanced by Update and set back to 0 by Reset.
        /// </summary>
        public static float                                 Time = 0f;

        /// <summary>
        /// Next internal id to hand out. It starts at 1 so that 0 stays free to mean
        /// UNUSED_FXOBJECT_ID.
        /// </summary>
        protected UInt32                                     mInternalIndexFree = 1;


        //------------------------------------------------------------------------------------------------------------------
        
        public int GetNumObjects()
        {
            return mObjects.Count;
        }
                                                            
        /// <summary>
        /// List being ticked this frame. Update fills mObjectsNext with the survivors and then
        /// swaps the two, which alternate between mObjects0 and mObjects1.
        /// </summary>
        protected List<FxObject>                            mObjects;
        protected List<FxObject>                            mObjectsNext;
        protected List<FxObject>                            mObjects0;
        protected List<FxObject>                            mObjects1;
        /// <summary>
        /// Maps server projectile ids to objects. Objects created internally carry id 0 and never
        /// enter this map.
        /// </summary>
        protected Dictionary<UInt32, FxObject>               mObjectsDictionary;
        //------------------------------------------------------------------------------------------------------------------
        protected Dictionary<UInt32, FxObject>               mObjectsDictionaryInternal;
        /// <summary>
        /// Cache of effect description prefabs by the name they were requested under. It is built
        /// once and only cleared, never replaced, so HackIsLoaded reports true once the manager
        /// exists.
        /// </summary>
        protected Dictionary<string, RealtimeParameters<FxParams>> mObjectsDescrDictionary = new Dictionary<string, RealtimeParameters<FxParams>>();
        //------------------------------------------------------------------------------------------------------------------
        protected Dictionary<string, GfxTextureAtlas>       mTextureAtlases;
        //------------------------------------------------------------------------------------------------------------------
        public static IsoCartXForms                         mIso = null;
        //------------------------------------------------------------------------------------------------------------------
        protected Camera                                    mCamera;
        public Vector2                                      ScreenCenterInWorld = new Vector2(0.0f, 0.0f);
        public Vector2                                      InvCameraView = new Vector2(0.0f, 0.0f);
        public float                                        LensFlareSpriteScale = 1.0f;
        private Vector3                                     mViewportCenter = new Vector3(0.5f, 0.5f, 0.0f);
        //------------------------------------------------------------------------------------------------------------------
        public bool[]                                       EventLevelVisible;
        
        //------------------------------------------------------------------------------------------------------------------
        private Int32                                       CreateNewTrailQuadCount = 0;
        //------------------------------------------------------------------------------------------------------------------
        public Call<FxObjectEventParams>                    CameraShakeCallbackFunction = null;

        public delegate void ProjectileHitCallback(uint id, Vector2 pos);
        public ProjectileHitCallback ProjectileHitCallbackFunction;

        // Memory pools
        public static MemoryPool<FxObject>                  FreeObjects;
        /// <summary>
        /// Pools are static, so every FxManager shares them, and each Reset replaces them with
        /// empty pools.
        /// </summary>
        public static MemoryPool<FxSprite>                  FreeSprites;
        public static MemoryPool<FxTrail>                   FreeTrails;
        public static MemoryPool<Hermite2d>                 FreeHermite2ds;
        public static MemoryPool<FxUnityParticleSystem>     FreeUnityParticleSystem;
        public static GameObjectPool                        FreeGameObjectPool;


        //------------------------------------------------------------------------------------------------------------------
        protected List<FxObject>                            mFreeObjectsThisFrame;
        protected List<FxSprite>                            mFreeSpritesThisFrame;

        /// <summary>
        /// Audio type and category of the most recent sound attachment. HasAudioProperty answers
        /// with these while the audio engine builds that sound.
        /// </summary>
        protected string                                    mType;
        protected string                                    mCategory;

        /// <summary>
        /// Holds a single pending load callback; registering a second one before loading finishes
        /// replaces the first.
        /// </summary>
        Call                                                mOnLoaded = null;
        bool                                                mIsLoaded = false;

        //------------------------------------------------------------------------------------------------------------------
        #region Initializing
        //------------------------------------------------------------------------------------------------------------------
        // Constructor
        public FxManager()
        {
            // Reset runs here after the field initialiser has created mObjectsDescrDictionary, so
            // the cache loops in Reset find it empty.
            mIsLoaded = false;
            Reset();
            LoadAtlases();
        }

        public void LoadAtlases()
        {
            // A new atlas dictionary replaces any previous one, so atlases from an earlier load
            // are not kept.
            List<string>                                    atlases = GetAtlasList();
            mTextureAtlases                                 = new Dictionary<string, GfxTextureAtlas>();

            // Using MultiStageCallback here, because we want to load all FX assets in parallel
            // And continue execution after all of them are loaded
            // So this callback will be let go when all of the child call will be executed and disposed
            using(var callbackScope = MultiStageCallback.Create("FxSystem",
                                                                Call.Make(OnTextureAtlasesLoaded)))
            {
                foreach(string atlasPath in atlases)
                {
                    // Each atlas gets its own child call. OnTextureAtlasesLoaded runs only after
                    // all children have been disposed.
                    AtlasLoader.Load(atlasPath,
                                     Call<AtlasFrameParams>.Make<string, MultiStageCallback>(OnAtlasLoaded,
                                                                                             atlasPath,
                                                                                             callbackScope.CreateChildCall(atlasPath)));
                }
            }
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Get whole list of atlases that start from OLD_FX_SYSTEM_DIR path
        /// </summary>
        /// <returns></returns>
        private List<string> GetAtlasList()
        {
            Dictionary<string, string>                      imageToAtlas = Singleton<AtlasManifestLoader>.Inst.ImageToAtlas;
            
            // Filter includes duplicates, use temp dictionary to filter it out
            Dictionary<string, int>                         atlases = new Dictionary<string, int>();
            foreach(var atlas in imageToAtlas)
            {
                string atlasName                            = atlas.Value;
                // IndexOf equal to 0 keeps only atlas names that start with the fxsystem prefix.
                // Writing to the dictionary collapses repeated names into one key.
                if(atlasName.IndexOf(OLD_FX_SYSTEM_DIR) == 0)
                {
                    atlases[atlasName]                      = 1;
                }
            }

            return atlases.Keys.ToList();
        }

        //---------------------------------------------------------------------
        private void OnAtlasLoaded(AtlasFrameParams descr, string atlasName, MultiStageCallback callback)
        {
            var atlasDescr                                  = descr;
            // A failed load adds nothing, and GetAtlas for that name will then throw.
            if(atlasDescr != null)
            {
                var textureAtlasBase                        = new GfxAtlasBase(atlasDescr, atlasName);
                GfxTextureAtlas texture                     = Singleton<Gfx>.Inst.GetTextureAtlas(atlasName, textureAtlasBase);
                mTextureAtlases.Add(atlasName, texture);
            }

            if(callback != null)
            {
                // The child call is disposed even when loading failed, so one missing atlas cannot
                // stall the whole load.
                callback.Dispose();
            }
        }

        public void RecreateFxList()
        {
            // Drops the pending load callback as well, so callers must register OnLoaded again
            // after recreating the list.
            mTextureAtlases = null;
            mOnLoaded = null;
            mIsLoaded = false;
            LoadAtlases();
        }

        public bool IsLoaded => mIsLoaded;

        public void OnLoaded(Call onLoaded)
        {
            // If loading has already finished, the callback runs immediately; otherwise it is
            // stored and run later by OnTextureAtlasesLoaded.
            if(mIsLoaded)
            {
                onLoaded.Process();
            }
            else
            {
                mOnLoaded = onLoaded;
            }
        }

        private void OnTextureAtlasesLoaded()
        {
            mIsLoaded = true;
            if(mOnLoaded != null)
            {
                mOnLoaded.Process();
            }
        }

        public GfxTextureAtlas GetAtlas(string name)
        {
            // Uses the dictionary indexer, so an unknown or failed atlas name throws instead of
            // returning null.
            return mTextureAtlases[name];
        }
        #endregion Initializing.
        //------------------------------------------------------------------------------------------------------------------

        public void SetIso(IsoCartXForms iso)
        {
            mIso = iso;
            ViewAngleSin = iso.ViewAngleSin;
            ViewAngleRad = iso.ViewAngleRad;
        }

        public void SetLensFlareCamera(Camera lensFlareCamera)
        {
            mCamera = lensFlareCamera;
        }

        public bool HackIsLoaded()
        {
            // Gate checked by processProjectileState and Update before they do any work.
            return(mObjectsDescrDictionary != null);
        }

        //------------------------------------------------------------------------------------------------------------------
        public void Reset()
        {
            // Builds fresh lists, maps and pools. Objects in the old lists are not disposed here;
            // they are simply no longer tracked.
            mObjects0                   = new List<FxObject>();
            mObjects1                   = new List<FxObject>();
            mObjectsDictionary          = new Dictionary<uint, FxObject>();
            mObjectsDictionaryInternal  = new Dictionary<uint, FxObject>();
            FreeObjects                 = new MemoryPool<FxObject>();
            FreeSprites                 = new MemoryPool<FxSprite>();
            FreeTrails                  = new MemoryPool<FxTrail>();
            FreeHermite2ds              = new MemoryPool<Hermite2d>();
            FreeUnityParticleSystem     = new MemoryPool<FxUnityParticleSystem>();
            mFreeObjectsThisFrame       = new List<FxObject>();
            mFreeSpritesThisFrame       = new List<FxSprite>();
            // The previous GameObject pool is disposed before a new one is created under the scene
            // object named "Debugging", if one exists.
            Disposable.SafeDispose(ref FreeGameObjectPool);
            FreeGameObjectPool          = new GameObjectPool("FxFreeGameObjectPool", GameObject.Find("Debugging"));

            mObjects                    = mObjects0;
            mObjectsNext                = mObjects1;
            mIso                        = null;
            ViewAngleSin                = 0.0f;
            Time                        = 0.0f;
            // Restarting at 1 means internal ids can repeat after a Reset, but the internal map
            // has just been recreated empty.
            mInternalIndexFree          = 1;
            mCamera                     = null;
            ScreenCenterInWorld.Set(0f, 0f);
            CameraShakeCallbackFunction = null;

            // Cached descriptions are kept, but their parameters are reset.
            foreach(RealtimeParameters<FxParams> descrParams in mObjectsDescrDictionary.Values)
            {
                descrParams.Data.Params.Reset();
            }

            // On memory levels at or below Low, the whole description cache is dropped, and its
            // reload handlers are removed first so the discarded prefabs no longer call back into
            // this manager.
            bool isLowMemory            = (int)Singleton<GfxQualitySettings>.Inst.MemoryLevel <= (int)GfxQualitySettings.Level.Low;
            if(isLowMemory)
            {
                foreach(RealtimeParameters<FxParams> descrParams in mObjectsDescrDictionary.Values)
                {
                    descrParams.OnReloaded -= OnPrefabReloaded;
                }
                mObjectsDescrDictionary.Clear();
            }
        }

        //---------------------------------------------------------------------
        public static string GetPrefabName(string fxName)
        {
            // Removes every "fxsystem/" occurrence and puts the result under the game's FX folder.
            // For example, "fxsystem/sparks" becomes FolderFX + "sparks.prefab".
            return Game.AssetPaths.FolderFX + fxName.Replace(OLD_FX_SYSTEM_DIR + "/", string.Empty) + ".prefab";
        }

        //------------------------------------------------------------------------------------------------------------------
        public void DestroyShortLiveObjects()
        {
            foreach (FxObject obj in mObjects)
            {
                // Only objects with a total life under 1000 s are marked. They are actually
                // disposed by the next Update, not here.
                if (obj != null && obj.TotalLiveTime < 1000.0f)
                {
                    obj.Flags |= FxObject.Flag.Dead;
                }
            }
        }

        //------------------------------------------------------------------------------------------------------------------
        #region Main Interface. (Called from GameWorld)
        #endregion Main Interface. (Called from GameWorld)
        //------------------------------------------------------------------------------------------------------------------
        public void processProjectileState(game.combat.comms.ProjectileState projState, game.combat.comms.PlayerState playerState, 
                                            UInt32 endStateTime, bool isVisualFriendly)
        {
            // Projectile states without an id are ignored. A known id updates the existing object,
            // and an unknown id with a projectile type creates a new one.
            if(HackIsLoaded() && projState.idSpecified)
            {
                DebugUtils.Assert(projState.id != UNUSED_FXOBJECT_ID, "projState.id == UNUSED_FXOBJECT_ID");
                FxObject fxObj;
                if(mObjectsDictionary.TryGetValue(projState.id, out fxObj))
                {
                    fxObj.ProcessState(this, projState, endStateTime);

                    // The ricochet sound is attached to the shared description only the first time
                    // a ricochet is seen for it.
                    if(fxObj.Params != null && projState.ricochetSpecified && projState.ricochet)
                    {
                        AttachRicochetAudioEvent(fxObj.Params);
                    }
                }
                else
                {
                    if(projState.projectiletype != null)
                    {
                        CreateFxObject(projState, isVisualFriendly);
                    }
                }
            }
        }

        //------------------------------------------------------------------------------------------------------------------
        protected void CreateFxObject(game.combat.comms.ProjectileState projState, bool isVisualFriendly)
        {
            // The projectile type is looked up in the config context as "objects.<type>".
            Context descr               = Context.Root.Get("objects." + projState.projectiletype);

            // Check visualFriendly first
            string fxObjectName         = null;
            if(isVisualFriendly)
            {
                // Friendly visuals prefer the "visualFriendly" entry. A missing or empty entry
                // falls back to "visual".
                descr.TryGetValue("visualFriendly", out fxObjectName);
            }

            if(string.IsNullOrEmpty(fxObjectName))
            {
                // Fall back to regular visual
                descr.TryGetValue("visual", out fxObjectName);
            }

            if(!string.IsNullOrEmpty(fxObjectName))
            {
                if(projState.chainSpecified)
                {
                    // With a chain index, the visual entry is a comma-separated list. For example,
                    // "a,b,c" with chain 1 picks "b", and chain 5 falls back to the last name,
                    // "c". The names are not trimmed.
                    string[]                    names = fxObjectName.Split(new char[]{','});
                    fxObjectName                = projState.chain < (uint)names.Length ? names[projState.chain] : names.Last();
                }

                FxObjectDescrParams             fxObjDescParams = GetDescr(fxObjectName);
                if(fxObjDescParams != null)
                {
                    FxObject fxObj              = GetUnusedFxObject(fxObjDescParams, projState.id);
                    // The indexer is used, not Add, so the object can be registered even if the
                    // internal id is already present.
                    mObjectsDictionaryInternal[fxObj.InternalId] = fxObj;

                    FxObject parentFxo;
                    // The parent link is set only if the parent projectile is already known here.
                    // It is stored as the parent's internal id.
                    if(projState.parentProjectileIdSpecified && mObjectsDictionary.TryGetValue(projState.parentProjectileId, out parentFxo))
                    {
                        fxObj.ParentInternalId  = parentFxo.InternalId;
                    }

                    fxObj.InitFromProjectileState(fxObjDescParams, projState, this);
                    fxObj.ModAoESize            = projState.modaoesize;

                    // The config's "type" and "soundLookup" entries become the audio type and
                    // category. The hit and flying sounds are built only once per description.
                    string type                 = descr["type"] as string;
                    string lookup               = descr["soundLookup"] as string;
                    AttachHitAudioEvent(fxObjDescParams, type, lookup);
                    AttachFlyingAudioEvent(fxObjDescParams, type, lookup);


                    // The object becomes visible to processProjectileState by server id only after
                    // it is fully set up.
                    mObjectsDictionary[projState.id] = fxObj;
                }
                else
                {
                    // A failed description load is not cached, so the same projectile type retries
                    // the prefab load each time it arrives.
                    log.RemoteGameError("GAME.FXSystem.MissingDescr", projState.projectiletype + 
                                          "', entries in dictionary: " + mObjectsDescrDictionary.Count + " at " + System.Environment.StackTrace);
                }
            }
        }

        public FxObject GetUnusedFxObject(FxObjectDescrParams desc, UInt32 id)
        {
            // Objects come from the pool and are reset with the given description and id. The
            // object is added to the current list, so if this happens while Update is iterating,
            // the object is updated in the same pass because that loop rereads Count.
            FxObject fxObj              = FreeObjects.Alloc();
            fxObj.Reset(desc, id);
            fxObj.InternalId            = mInternalIndexFree;
            mInternalIndexFree++;
            mObjects.Add(fxObj);

            return fxObj;
        }

        FxObjectDescrParams GetDescr(string id)
        {
            if(string.IsNullOrEmpty(id))
            {
                return null;
            }
            
            RealtimeParameters<FxParams> descrParams;
            if(mObjectsDescrDictionary.TryGetValue(id, out descrParams) == false)
            {
                string prefabName               = id;
                // Names containing the fxsystem prefix are cut at a fixed length from the start.
                // For example, "fxsystem/sparks" loads "GameAssets/FX/sparks".
                int oldFxDirIndex               = id.IndexOf(OLD_FX_SYSTEM_DIR);
                if(oldFxDirIndex >= 0)
                {
                    prefabName                  = id.Substring(OLD_FX_SYSTEM_DIR.Length + 1);
                }
                string filename                 = FX_PREFAB_PATH + "/" + prefabName;

                descrParams                     = new RealtimeParameters<FxParams>(filename);
                if(descrParams != null && descrParams.Data != null)
                {
                    // Only descriptions that loaded are cached, and each one is subscribed so that
                    // a prefab reload updates live objects.
                    descrParams.OnReloaded      += OnPrefabReloaded;
                    mObjectsDescrDictionary.Add(id, descrParams);
                }
                else
                {
                    return null;
                }
            }

            return descrParams.Data.Params;
        }

        //------------------------------------------------------------------------------------------------------------------
        public UInt32 CreateFxObjectInternal(string descID)
        {
            return CreateFxObjectInternal(descID, 0f, 0f);
        }

        public UInt32 CreateFxObjectInternal(string descID, float posx, float posy, FxObject.Flag flags = FxObject.Flag.None)
        {
            FxObjectDescrParams fxodp       = GetDescr(descID);
            if(fxodp != null)
            {
                // Internal objects get server id 0, so they are reachable only through the
                // internal id map.
                FxObject fxObj              = GetUnusedFxObject(fxodp, UNUSED_FXOBJECT_ID);
                mObjectsDictionaryInternal.Add(fxObj.InternalId, fxObj);
                fxObj.Init(fxodp.EventsTime, posx, posy);
                fxObj.Flags                 |= flags;

                // Callers keep this internal id and use it with GetFxObjectInternalId and
                // DisposeFxObjectInternalId.
                return fxObj.InternalId;
            }
            else
            {
                log.Error("Missing FX params: ", "" + descID + "', at " + System.Environment.StackTrace);
                log.RemoteGameError("GAME.FXSystem.MissingDescr", " Missing FX params: '" + descID + "'\n" + System.Environment.StackTrace);
            }

            // 0 equals UNUSED_FXOBJECT_ID and signals that no object was created.
            return 0;
        }

        //------------------------------------------------------------------------------------------------------------------
        private void DisposeFxObject(FxObject fxObj)
        {
            // Id 0 is skipped because it is the unused marker and is never a key in either map.
            if(fxObj.Id != UNUSED_FXOBJECT_ID)
            {
                mObjectsDictionary.Remove(fxObj.Id);
            }

            if(fxObj.InternalId != UNUSED_FXOBJECT_ID)
            {
                mObjectsDictionaryInternal.Remove(fxObj.InternalId);
            }

            fxObj.Dispose(this);
            // The object is not returned to the pool yet; Update frees it after the list swap.
            mFreeObjectsThisFrame.Add(fxObj);
        }

        //------------------------------------------------------------------------------------------------------------------
        public void DisposeFxSprite(FxSprite sprite)
        {
            sprite.Dispose();
            mFreeSpritesThisFrame.Add(sprite);
        }

        //------------------------------------------------------------------------------------------------------------------
        public void DisposeFxObjectInternalId(UInt32 iid)
        {
            FxObject fxObj;
            mObjectsDictionaryInternal.TryGetValue(iid, out fxObj);
            if(fxObj != null)
            {
                // Only flags the object dead; it is disposed and removed from the maps during the
                // next Update. An unknown id is ignored.
                fxObj.Flags             |= FxObject.Flag.Dead;
            }
        }

        //------------------------------------------------------------------------------------------------------------------
        public FxObject GetFxObjectInternalId(UInt32 iid)
        {
            FxObject fxObj;
            // Returns null for unknown ids, including 0, and for objects already disposed by
            // Update.
            mObjectsDictionaryInternal.TryGetValue(iid, out fxObj);
            return fxObj;
        }

        //------------------------------------------------------------------------------------------------------------------
        #region Update Functions
        //------------------------------------------------------------------------------------------------------------------
        private void EvaluateEventVisiblityTable()
        {
            // Builds a new table every frame, with one entry per quality level. Levels up to the
            // current FX-event quality are visible, except index 0, which is visible only when
            // that quality is exactly Low. For example, quality index 2 gives false, true, true,
            // then false for every higher level.
            int numLevels               = Enum.GetNames(typeof(GfxQualitySettings.Level)).Length;
            EventLevelVisible           = new bool[numLevels];
            
            GfxQualitySettings.Level thisQuality = Singleton<Gfx>.Inst.QualitySettings.FxEvents;
            for(int i = 0; i < numLevels; i++)
            {
                EventLevelVisible[i] = (i <= (int)thisQuality);
            }
            EventLevelVisible[0] = (thisQuality == GfxQualitySettings.Level.Low);
        }

        //------------------------------------------------------------------------------------------------------------------
        public void Update(float dt)
        {
            if(HackIsLoaded())
            {
                // Effect time follows the game time scale, so pausing with a scale of 0 freezes
                // both Time and the objects.
                dt                          *= TimeManager.TimeScale;
                Time                        += dt;

                EvaluateEventVisiblityTable();

                ShouldCreateNewTrailQuad    = false;
                // The counter advances only on frames with time passing. When it reaches
                // NewTrailQuadRate, the flag is set for that one frame; for example, a rate of 3
                // adds trail quads on every third running frame.
                if(dt >= 0.00001f)
                {
                    CreateNewTrailQuadCount++;
                }
                if(CreateNewTrailQuadCount >= Singleton<Gfx>.Inst.QualitySettings.NewTrailQuadRate)
                {
                    CreateNewTrailQuadCount = 0;
                    ShouldCreateNewTrailQuad = true;
                }

                // If we have a lens flare camera, update ScreenCenterInWorld
                if(mCamera != null && UnityEngine.Camera.main != null)
                {
                    // The world point at the centre of the lens flare camera's viewport is stored
                    // for effects to read.
                    Vector3 screenCenterInWorld = mCamera.ViewportToWorldPoint(mViewportCenter);
                    ScreenCenterInWorld.Set(screenCenterInWorld.x,
                                            screenCenterInWorld.y);

                    // calculate the InvCameraView multiplier
                    float height                = UnityEngine.Camera.main.orthographicSize * 2.0f;
                    float width                 = height * Screen.width / Screen.height;
                    InvCameraView.Set(2.0f / height, 2.0f / width);
                }

                //una booya ... a somewhat complicated dance to make sure ordering is preserved
                // (if you change the order of the add/remove operations on FxObject[] things break
                for(int i = 0; i < mObjects.Count; i++)
                {
                    FxObject fxo            = mObjects[i];
                    if((fxo.Flags & FxObject.Flag.HasDeadSprites) != 0)
                    {
                        fxo.CleanDeadSprites(this);
                    }
                }

                for(int i = 0; i < mObjects.Count; i++)
                {
                    FxObject fxo            = mObjects[i];
                    fxo.Update(dt, this);

                    // Survivors are appended in their current order, so the object order is kept
                    // from frame to frame, and dead objects leave both maps here.
                    if((fxo.Flags & FxObject.Flag.Dead) == 0)
                    {
                        mObjectsNext.Add(fxo);
                    }
                    else
                    {
                        DisposeFxObject(fxo);
                    }
                }
                
                // The ticked list is emptied and becomes next frame's destination buffer.
                mObjects.Clear();
                List<FxObject> swp      = mObjects;
                mObjects                = mObjectsNext;
                mObjectsNext            = swp;

                int iEnd                = mFreeObjectsThisFrame.Count;
                for(int i = 0; i < iEnd; i++)
                {
                    // Returning objects to the pool only now keeps them away from Alloc until the
                    // pass and the swap are finished.
                    FreeObjects.Free(mFreeObjectsThisFrame[i]);
                }
                mFreeObjectsThisFrame.Clear();

                iEnd                    = mFreeSpritesThisFrame.Count;
                for(int i = 0; i < iEnd; i++)
                {
                    FreeSprites.Free(mFreeSpritesThisFrame[i]);
                }
                mFreeSpritesThisFrame.Clear();
            }
        }
        #endregion Update Functions
        //------------------------------------------------------------------------------------------------------------------


        //------------------------------------------------------------------------------------------------------------------
        public void AttachHitAudioEvent(FxObjectDescrParams desc, string audioType, string audioCategory)
        {
            // The first object with a given description builds the hit sound, using this manager
            // as the property provider. mType and mCategory are set just beforehand so
            // HasAudioProperty answers for this projectile.
            if(desc.SoundInitParams_Hit == null)
            {
                mType               = audioType;
                mCategory           = audioCategory;

                desc.SoundInitParams_Hit = Singleton<AudioEngine>.Inst.GetSoundFromBankName("weaponhit", this);
            }
        }

        //------------------------------------------------------------------------------------------------------------------
        public void AttachFlyingAudioEvent(FxObjectDescrParams desc, string audioType, string audioCategory)
        {
            if(desc.SoundInitParams_Flying == null)
            {
                mType               = audioType;
                mCategory           = audioCategory;

                // The flying sound is built only when the "weaponfly" bank exists and the event
                // "weap_fly_<category>" exists. Otherwise it stays null, so the check is repeated
                // for the next object with this description.
                string flyingSoundEventName = StringUtil.EmptyStringBuilder.Append("weap_fly_").Append(audioCategory).ToString();
                if(Singleton<AudioEngine>.Inst.BankDescrExist("weaponfly") &&
                    Singleton<AudioEngine>.Inst.EventDescrExist(flyingSoundEventName))
                {
                    desc.SoundInitParams_Flying = Singleton<AudioEngine>.Inst.GetSoundFromBankName("weaponfly", this);
                }
            }
        }

        //------------------------------------------------------------------------------------------------------------------
        public void AttachRicochetAudioEvent(FxObjectDescrParams desc)
        {
            if(desc.SoundInitParams_Ricochet == null)
            {
                // Ricochet sounds are built without a property provider, so type and category play
                // no part in them.
                desc.SoundInitParams_Ricochet = Singleton<AudioEngine>.Inst.GetSoundFromBankName("ricochet", null);
            }
        }

        //------------------------------------------------------------------------------------------------------------------
        private void LogList(string name, Dictionary<string, int> data)
        {
            List<KeyValuePair<string, int>>     sorted = new List<KeyValuePair<string, int>>();
            foreach(KeyValuePair<string, int> kv in data)
            {
                sorted.Add(kv);
            }
            // Sorts entries by count, highest first.
            sorted.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) {
                return b.Value.CompareTo(a.Value);
            });

            log.Info(name);

            foreach(KeyValuePair<string, int> kv in sorted)
            {
                log.Info(kv.Value, "  ", kv.Key);
            }

            log.Info("\n");
        }

        //------------------------------------------------------------------------------------------------------------------
        public void LogCurrentUse()
        {
            Dictionary<string, int> obj_use          = new Dictionary<string, int>();
            Dictionary<string, int> spr_use          = new Dictionary<string, int>();

            int cnt = mObjects.Count;
            for(int i = 0; i < cnt; i++)
            {
                FxObject obj                = mObjects[i];
                
                // Objects without a description are counted together under "<Dynamic>".
                string objName              = (obj.Params == null) ? "<Dynamic>" : obj.Params.Name;
                int         val;
                if(obj_use.TryGetValue(objName, out val))
                {
                    obj_use[objName]        = val + 1;
                }
                else
                {
                    obj_use.Add(objName, 1);
                }


                int cntSpr                  = obj.Sprites.Count;
                for(int j = 0; j < cntSpr; j++)
                {
                    FxSprite spr            = obj.Sprites[j];
                    // Sprites are counted by their URL across all live objects.
                    string sprName          = spr.Params.Url;

                    if(spr_use.TryGetValue(sprName, out val))
                    {
                        spr_use[sprName]    = val + 1;
                    }
                    else
                    {
                        spr_use.Add(sprName, 1);
                    }
                }
            }

            LogList("=== FxObjects ===", obj_use);
            LogList("=== FxSprites ===", spr_use);
        }

        //------------------------------------------------------------------------------------------------------------------
        public virtual bool HasAudioProperty(string key, string value)
        {
            // this is important only if we want to attach dynamic sound events on runtime
            switch(key)
            {
                // Only the "type" and "category" keys can match, and they are compared against the
                // values stored by the last sound attachment.
                case "type":
                    return value == mType;
                case "category":
                    return value == mCategory;
            }

            return false;
        }

        public void OnPrefabReloaded(RealtimeParameters<FxParams> baseParams)
        {
            FxObjectDescrParams fxp         = baseParams.Data.Params;

            // Live objects are matched by comparing their description name with the reloaded
            // prefab's resource name. Each match gets the new parameters applied.
            string filename                 = baseParams.ResourceName;
            for(int i = 0; i < mObjects.Count; i++)
            {
                FxObject o                  = mObjects[i];
                if(o.Params.Name == filename)
                {
                    o.ApplyNewParams(fxp);
                }
            }
        }
    }
}
