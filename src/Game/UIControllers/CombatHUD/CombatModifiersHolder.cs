/*
 * Shows a row of modifier icons, and each icon counts down its own duration on the scheduler.
 * AddModifier creates the item prefab as a child, wraps it in an IconInstance and re-centres the
 * row. The timers start paused and run only after StartModifiers is called. When a timer
 * completes, IconInstance raises OnDurationEnd, and HandleDurationCompleted destroys the icon,
 * removes it from the list and re-centres the rest. Destroying the holder stops and disposes every
 * remaining timer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.Event;
using Game.UIControllers.Common.AccordionList;
using Game.UIControllers;

namespace Game.UIControllers.CombatHUD
{
    class CombatModifiersHolder : Lib.Core.Components.TaldevexBehaviour
    {
        [SerializeField]
        GameObject mItemPrefab = null;

        public class IconInstance {
            public event Action<IconInstance> OnDurationEnd;

            private readonly static string CONTEXT_ICON = "/dialogs.combatModifiers.";

            private GameObject mVisual = null;
            public GameObject Visual { get { return mVisual; } }

            private int mDuration;

            private ProgressProcess mProccess = null;

            private string mType = string.Empty;

            private Context CurrentContext;

            /// <summary>
            /// Binds the visual to the context "/dialogs.combatModifiers." plus the type, and
            /// copies into it the "icon" value found under "/objects." plus the type, or an empty
            /// string if there is none.
            /// </summary>
            public IconInstance(string t, GameObject v, int d) {
                mType = t;
                mVisual = v;
                mDuration = d;

                string iconContext = StringUtil.EmptyStringBuilder.Append(CONTEXT_ICON).Append(mType).ToString();
                CurrentContext = Context.Root.Get(iconContext);
                
                Context modifierContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("/objects.")
                    .Append(mType).ToString());
                var s = modifierContext.GetValueOrElse("icon", string.Empty);
                CurrentContext["icon"] = s;
                v.SetContext(iconContext);
                
                //create a timer for the duration.  
                mProccess = new ProgressProcess();
                mProccess.Init(Call.Make(OnComplete), mDuration, 0, CurrentContext);
                Singleton<Scheduler>.Inst.Register(mProccess);
                // The timer is registered paused so that creating icons does not start their
                // countdown; Start unpauses it.
                mProccess.Pause(true);  // start the process paused
            }

            public void Start()
            {
                mProccess.Pause(false);
            }

            void OnComplete() {
                // Cleared so this icon no longer refers to the finished process.
                mProccess = null;
                if (OnDurationEnd != null)
                    OnDurationEnd.Invoke(this);
            }

            public void Stop()
            {
                // Called when the holder is destroyed, so a pending timer does not fire for an
                // icon that is gone.
                Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mProccess);
            }
        }

        private List<IconInstance> mIconModifiers = new List<IconInstance>();

        public CombatModifiersHolder()
        {
        }

        void Awake() {
        }

        protected override void OnTaldevexDestroy(){
            base.OnTaldevexDestroy();
            for (int i = 0; i < mIconModifiers.Count; i++)
            {
                mIconModifiers[i].Stop();
            }
            mIconModifiers.Clear();
        }


        public void AddModifier(string type, int duration)
        {
            GameObject icon = NGUITools.AddChild(this.gameObject, mItemPrefab);
            IconInstance newIcon = new IconInstance(type, icon, duration);
            newIcon.OnDurationEnd += HandleDurationCompleted;
            mIconModifiers.Add(newIcon);

            UIWidget w = icon.GetComponent<UIWidget>();
            DebugUtils.Assert(w != null, "CombatModifiersHolder requires all componets have UIWidgets on Root Item.  UIWidget is missing");
            if (w == null) {
                GameObject.Destroy(icon);
                return;
            }

            RepositionIcons();
        }


        /// <summary>
        /// Must be called after the modifiers are added; icons added later stay paused until this
        /// is called again.
        /// </summary>
        public void StartModifiers()
        {
            for (int i = 0; i < mIconModifiers.Count; i++)
            {
                mIconModifiers[i].Start();
            }
        }


        public void HandleDurationCompleted(IconInstance i) {
            GameObject.Destroy(i.Visual);
            mIconModifiers.Remove(i);
            RepositionIcons();
        }


        /// <summary>
        /// Spaces icons by the prefab widget width plus 10 and centres the row on zero, with the
        /// first icon rightmost. A width of 40 gives a spacer of 50, and three icons sit at x 50, 0
        /// and -50.
        /// </summary>
        void RepositionIcons() {
            UIWidget w = mItemPrefab.GetComponent<UIWidget>();
            int spacer = w.width + 10;
            int width = spacer * mIconModifiers.Count;
            float x = width * 0.5f - spacer * 0.5f;

            for (int i = 0; i < mIconModifiers.Count; i++)
            {
                GameObject visual = mIconModifiers[i].Visual;
                Transform vt = visual.transform;
                vt.parent = transform;
                vt.localPosition = Vector3.zero + new Vector3(x - (spacer * i), 0, 0);
                vt.localRotation = Quaternion.identity;
                vt.localScale = Vector3.one;
                visual.layer = gameObject.layer;
            }
        }


        void Start()
        {
        }
    }

}
