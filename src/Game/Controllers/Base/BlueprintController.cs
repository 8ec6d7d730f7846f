/*
 * Mirrors one blueprint instance from the game data context and tracks its type, collected piece
 * count and per-slot piece values. Init seeds the context and points type.instance at this
 * instance; Dispose points it back at the static blueprint. Property updates refresh the piece
 * list and count and raise OnNumberOfPiecesChanged. The "bpc" event raises OnBlueprintComplete and
 * notifies the parent controller.
 */
using System;
using System.Collections.Generic;
using Game.Entity;
using Lib.Core.Utils;
using Game.Controllers;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
    public class BlueprintController : BaseObjectController
    {
        public const string STATIC_BLUEPRINT_INSTANCE_PATH = "static.blueprint";
        public const string STATIC_BLUEPRINT_INSTANCE_REDIRECT = ">!/static.blueprint";
        private string mType;
        private int mCurPieces;
        private List<int> mPieces;
        private Lib.Engine.GameData.Context mTypeContext;

        #region Events
        public event Action<string, int> OnNumberOfPiecesChanged;
        public event Action<string> OnBlueprintComplete;
        #endregion

        #region Properties
        public string TypeId
        {
            get
            {
                return mType;
            }
        }

        public int NumberOfPieces
        {
            get
            {
                return mCurPieces;
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the internal list.
        /// </summary>
        public int[] Pieces
        {
            get
            {
                return mPieces.ToArray();
            }
        }
        #endregion

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            // Created before base.Init so any have.* property set during initialisation has a list
            // to insert into.
            mPieces = new List<int>();
            base.Init(controller, context, isPlacement);
            CurrentContext["curPieces"] = 0;
            CurrentContext["pieces"] = CurrentContext.GetValueOrElse("type.pieces", 0);
            // Links the type entry to this instance's full context path; Dispose restores the
            // static redirect.
            CurrentContext["type.instance"] = ">!/" + FullContextStr;
            string type;
            // If "type" is missing or empty, mType stays null and the new-blueprint event is still
            // raised with null.
            if (CurrentContext.TryGetValue("type", out type) && !string.IsNullOrEmpty(type))
            {
                mType = type;
            }
            Controller.TriggerOnNewBlueprintEvent(mType);
        }

        public override void Dispose()
        {
            if (CurrentContext != null)
            {
                CurrentContext["type.instance"] = STATIC_BLUEPRINT_INSTANCE_REDIRECT;
            }
            base.Dispose();
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);
            if (name.StartsWith("have."))
            {
                // The last dot-separated segment is the slot index: "have.3" with value 5 inserts
                // 5 at position 3 and shifts later entries.
                string[] cookedName = name.Split('.');
                mPieces.Insert(System.Convert.ToInt32(cookedName[cookedName.Length - 1]), (int)value);
            }
            else if (name == "curPieces")
            {
                mCurPieces = (int)value;
                NumberOfPiecesChanged();
            }
        }

        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case "bpc":
                    ResponseOnBlueprintComplete();
                    return true;
                case "d":
                    Dispose();
                    return true;
            }
            return base.DispatchEvent(tokens);
        }

        private void NumberOfPiecesChanged()
        {
            // The type context is looked up on the first count change and then cached.
            if (mTypeContext == null)
            {
                mTypeContext = Context.Root.Get("objects." + mType);
            }
            if (OnNumberOfPiecesChanged != null)
            {
                OnNumberOfPiecesChanged(mType, mCurPieces);
            }
        }

        private void ResponseOnBlueprintComplete()
        {
            if (OnBlueprintComplete != null)
            {
                OnBlueprintComplete(mType);
            }
            Controller.TriggerOnBlueprintComplete(this, mType);
        }

        public void BuyBlueprint()
        {
            Singleton<RootView>.Inst.BaseComms.CompleteBlueprint(mType);
        }
    }
}
