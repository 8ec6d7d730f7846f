/*
 * Base class for alliance objects. Init binds the object to its AllianceController and context
 * path, and OnAlliancePropertySet raises OnAllianceProperty for every property. Subclasses
 * override both and call the base first, so subscribers see each property even when the subclass
 * ignores it.
 */
using System;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Alliance
{
    public class AllianceObjectController : ObjectController
    {
        AllianceController mController;
        string mAllianceId = "0";

        public event Action<string, object> OnAllianceProperty;

        public AllianceController Controller { get { return mController; } }
        public string AllianceId
        {
            get { return mAllianceId; }
            set { mAllianceId = value; }
        }

        public virtual void Init (AllianceController controller, string context)
        {
            mController = controller;
            SetContext(context);
        }

        public virtual void OnAlliancePropertySet (string name, object value)
        {
            if (OnAllianceProperty != null)
            {
                OnAllianceProperty(name, value);
            }
        }
    }
}
