/*
 * Marks a ship component from its type data and links it to the ship or module it is equipped on.
 * Init sets the shield and hangar flags from the "tag" and "type" fields under "type".
 * OnEquippedTo writes a redirect to the owner plus the slot ids into this object's context.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.Utils;

namespace Game.Controllers.Base
{
    public class ComponentController : BaseObjectController, IComponentController
    {
        private bool mIsShield = false;
        private bool mIsHangar = false;
        private bool mIsComponent = false;
        private bool mIsEquipment = false;

        public virtual bool DoIdleAnimation
        {
            get { return true; }
        }

        public virtual bool IsShield
        {
            get { return mIsShield; }
        }

        public virtual bool IsHangar
        {
            get { return mIsHangar; }
        }

        public virtual bool IsComponent
        {
            get { return mIsComponent; }
        }

        public virtual bool IsEquipment
        {
            get { return mIsEquipment; }
        }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            // A shield needs tag "Component" or a persistent component tag, plus a type starting
            // with "SHI_". A hangar needs tag "Weapon" and a type containing "_HAN_".
            var typeContext = CurrentContext.Get("type");
            string type;
            if (typeContext.TryGetValue("tag", out type))
            {
                if (type == "Component" || PersistentComponentController.IsTagPersistentComponent(type))
                {
                    string baseType;
                    if (typeContext.TryGetValue("type", out baseType) && baseType.StartsWith("SHI_") == true)
                    {
                        mIsShield = true;
                    }
                }
            }

            if (typeContext.TryGetValue("tag", out type) && type == "Weapon")
            {
                string subType;
                if (typeContext.TryGetValue("type", out subType))
                {
                    mIsHangar = subType.Contains("_HAN_");
                }
            }
        }

        public virtual void OnEquippedTo(IComponentController obj, string slotId)
        {
            // Equipping onto an edit hull or edit module controller changes nothing.
            if (obj is EditHullController || obj is EditModuleController)
            {
                return;
            }

            if (obj is ModuleController)
                CurrentContext["module"] = ">/" + obj.FullContextStr;
            else
                CurrentContext["ship"] = ">/" + obj.FullContextStr;

            // The first two characters form the slot prefix, so slotId needs at least two
            // characters or Substring throws. Example: "XY7" stores slotId "XY" and fullSlotId
            // "XY7".
            var slotIdPrefix = slotId.Substring(0, 2);
            CurrentContext["slotId"] = slotIdPrefix;
            CurrentContext["fullSlotId"] = slotId;

            // An existing slotType is kept; otherwise it redirects to "objects." plus the prefix.
            if (CurrentContext.Exists("slotType") == null)
            {
                CurrentContext["slotType"] = ">/objects." + slotIdPrefix;
            }
        }

        public virtual void OnUnequippedFrom(IComponentController obj, string slotId)
        {}
    }
}
