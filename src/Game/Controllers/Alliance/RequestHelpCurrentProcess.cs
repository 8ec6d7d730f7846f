/*
 * Handles a click by finding the building module at this object's context path and asking the base
 * comms to request help for that module, using the module's id and current state tag.
 */
using UnityEngine;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Components;
using Lib.Core.Utils;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.Controllers.Alliance
{
    public class RequestHelpCurrentProcess : TaldevexBehaviour
    {
        public Lib.Engine.Components.ContextPathComponent mContextPath = null;
        public MultiStateButton mRequestHelpButton = null;

        private void Awake()
        {
        }

        public void OnClick()
        {
            ModuleController CurrentModule = RootView.Inst.BaseControl.GetCurrentBuildingModule(mContextPath.Path);
            // No request is sent when no module matches the path, so a click with a stale or empty
            // path does nothing.
            if (CurrentModule != null)
            {
                RootView.Inst.BaseComms.RequestHelpProcess(
                    CurrentModule.Id,
                    CurrentModule.GetCurrentStateTag());
            }
        }
    }
}
