/*
 * Holds a name-to-creator table for entity types, the root entity with its "scriptdialog" layer,
 * and the input mode that receives scheduler and input callbacks. Init must run before entities
 * are created. It disposes any previous root, clears the type table, builds a new Root with its
 * dialog layer, registers the built-in types and replaces the mode with a Normal mode.
 * CreateEntity looks up the creator by name, makes an instance and calls Construct with the
 * params. LoadParams loads a resource through DataManager, and OnLoadParams then builds an entity
 * from that resource's EntityParams component and passes it to the caller's callback.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Entity.Script;
using Lib.Engine.Params;
using Lib.Engine.Entity.Mode;
using Lib.Engine.UIManagement;
using UnityEngine;
using System.Collections.Generic;
using System;
using Game;
using Game.Entity;
using Game.Entity.Meta;

namespace Lib.Engine.Entity
{
    /// <summary>
    /// Singleton that manages entity types and instantiation.  Additionally handles
    /// registration/unregisteration of entities with other engine components like
    /// input/scheduling.
    /// </summary>
    public class EntityManager : Singleton<EntityManager>
    {
        /// <summary>
        /// One logger shared by the class; CreateEntityForClass uses it to report unknown type
        /// names.
        /// </summary>
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(EntityManager));

        /// <summary>
        /// Scripted dialog only exists one level deep under EntityRoot
        /// </summary>
        private Entity mScriptDialogEntity;
        /// <summary>
        /// Created in Init; until then it is null.
        /// </summary>
        private Root mRoot;
        /// <summary>
        /// Replaced on every Init; Dispose and OnSchedulerRecreated keep its Scheduler registration
        /// in step.
        /// </summary>
        private global::Lib.Engine.Entity.Mode.Mode mMode;

        public Root EntityRoot
        {
            get { return mRoot; }
        }

        public void CleanEntityRoot()
        {
            if (EntityRoot != null)
            {
                EntityRoot.RemoveAllChildren();
            }

            // RemoveAllChildren also drops the script dialog layer, so a new one is made to keep
            // the root with exactly one such child.
            CreateScriptDialogEntity();
        }

        private void CreateScriptDialogEntity()
        {
            // The field is simply overwritten here; Init disposes the previous layer before
            // calling this.
            mScriptDialogEntity = new Layer("scriptdialog");
            mRoot.AddChild(mScriptDialogEntity);
        }

        public GameObject EntityGameObjectRoot
        {
            get;
            set;
        }

        public Entity this[string key]
        {
            // Delegates to the root's FindChild, so every lookup starts at the root.
            get { return mRoot.FindChild(key); }
        }

        public override void Dispose()
        {
            base.Dispose();

            // Children go first, then the root; the mode is only unregistered, not disposed.
            Disposable.SafeDispose(ref mScriptDialogEntity);
            Disposable.SafeDispose(ref mRoot);

            if (Scheduler.Inst.IsRegistered(mMode))
            {
                Scheduler.Inst.Unregister(mMode);
            }

            mTypes.Clear();
        }

        public void Register<T>(string name)
            where T : Entity, new()
            {
                // One shared creator per T; registering an existing name replaces its entry.
                mTypes[name] = global::Lib.Engine.Entity.Detail.Creator<T>.Inst;
            }

        public Entity CreateBlankEntity(string id, string str)
        {
            // Goes through the singleton and passes null params; the Id is set only if the name
            // was registered, otherwise null comes back.
            Entity entity = EntityManager.Inst.CreateEntity(str, null);
            if (entity != null)
            {
                entity.Id = id;
            }
            return entity;
        }

        private Entity CreateEntityForClass(string name)
        {
            // Returns null for an unknown type name after logging, and CreateEntity then returns
            // null as well.
            if ( ! mTypes.ContainsKey(name) )
            {
                log.Error("entity type [", name, "] not defined");
                return null;
            }
            // New() gives a fresh instance; Construct is applied afterwards by CreateEntity.
            return mTypes[name].New();
        }

        public Entity CreateEntity(string name, EntityParams p)
        {
            Entity ret = CreateEntityForClass(name);
            if (ret != null)
            {
                // p may be null, as CreateBlankEntity passes.
                ret.Construct(p);
            }
            return ret;
        }

        /// <summary>
        /// Filled by Register and emptied by Init and Dispose, so any registrations made before
        /// Init are lost.
        /// </summary>
        private Dictionary<string, global::Lib.Engine.Entity.Detail.Creator> mTypes = new Dictionary<string, global::Lib.Engine.Entity.Detail.Creator>();

        public void Init()
        {
            // Init can run again: the old root and dialog layer are disposed and the type table is
            // cleared before rebuilding.
            Disposable.SafeDispose(ref mRoot);
            Disposable.SafeDispose(ref mScriptDialogEntity);
            mTypes.Clear();

            mRoot = new Root();
            CreateScriptDialogEntity();

            Register<Root>("Root");
            Register<Visual>("Visual");
            Register<Layer>("Layer");
            // Both names create a plain Layer, so params with either class give the same type.
            Register<Layer>("LayerGfx");

            //Script
            Register<LockInputToEntity>("LockInputToEntity");


            // The old mode is unregistered first so that only the new one stays with the
            // Scheduler.
            if (mMode != null && Scheduler.Inst.IsRegistered(mMode))
            {
                Scheduler.Inst.Unregister(mMode);
            }
            
            mMode = new global::Lib.Engine.Entity.Mode.Normal();
            // Normal.Init registers the new mode with the Scheduler and with InputManager for
            // pointer and keyboard events.
            mMode.Init();
        }

        public void OnSchedulerRecreated()
        {
            //This is needed because we destroy the scheduler when we load new levels
            if (!Scheduler.Inst.IsRegistered(mMode))
            {
                // Only the Scheduler registration is restored; the InputManager registrations made
                // in Init are not touched here.
                Scheduler.Inst.Register(mMode);
            }
        }

        public string GetDebugInfo()
        {
            // mMode is null until Init has run.
            return mMode.GetDebugInfo();
        }

        public void LoadParams(string url, Call<Entity> onLoad, string classOverride = "")
        {
            // Make binds onLoad, url and classOverride, so OnLoadParams receives them along with
            // the loaded object.
            DataManager.Inst.Load(url,
                                  Call<object>.Make<Call<Entity>, string, string>(OnLoadParams, onLoad, url, classOverride), null);
        }

        private void OnLoadParams(object o, Call<Entity> onLoad, string url, string classOverride)
        {
            // If nothing loaded or the object has no ParamsBase component, onLoad is never called.
            if (o != null)
            {
                GameObject go = (GameObject)o;
                Component c = go.GetComponent(typeof(ParamsBase));
                if (c != null)
                {
                    EntityParams eParams = c as EntityParams;
                    eParams.ResourceName = url;
                    // The class is restored after creation so the override only affects this call.
                    // For example, with class "Visual" and override "Layer", a Layer is created
                    // and the params read "Visual" again.
                    System.String origClass = eParams.Class;
                    if (!String.IsNullOrEmpty(classOverride))
                    {
                        eParams.Class = classOverride;
                    }

                    // OnInit runs before CreateEntity, with the override and ResourceName already
                    // in place.
                    eParams.OnInit();
                    Entity entity = eParams.CreateEntity();
                    if (!String.IsNullOrEmpty(classOverride))
                    {
                        eParams.Class = origClass;
                    }
                    onLoad.Process(entity);
                }
            }
        }

        public global::Lib.Engine.Entity.Mode.Mode CurrentMode
        {
            get { return mMode; }
        }
    }
}
