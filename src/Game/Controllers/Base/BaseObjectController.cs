/*
 * Base class for objects in the player's base. Init binds the object to its BaseController and
 * context, the object exposes the controller's comms, and server property updates are forwarded
 * through OnBaseProperty. It also keeps a tally under /objectCount that counts objects both by
 * their type.tag value and by their runtime class name. Init adds one to each count and Dispose
 * removes it, and a flag keeps repeated calls from counting twice.
 */
using System;
using Game.Comms.Base;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
    public class BaseObjectController : ObjectController
    {
        private const string OBJECT_TALLY_PATH = "/objectCount";

        private static Logger log = Log.GetLoggerForClass(typeof(BaseObjectController));
        private BaseController mController;
        private bool mIsPlacement;
        private bool mAddedToCountContext;

        public BaseController Controller
        {
            get { return mController; }
        }


        public bool IsPlacement
        {
            get { return mIsPlacement; }
        }


        public BaseGatewayConnection Comms
        {
            get { return Controller.BaseComms; }
        }


        public event Action<string, object> OnBaseProperty;


        public virtual void Init(BaseController controller, string context, bool isPlacement)
        {
            mController = controller;
            mIsPlacement = isPlacement;
            SetContext(context);

            CurrentContext["Id"] = Id; // need this set for when a richtext is clicked
            AddToContextCount();
        }


        public override void Dispose()
        {
            RemoveFromContextCount();
            base.Dispose();
        }


        public virtual void OnInitialBaseDataLoaded()
        {
        }


        public virtual void OnPlacementComplete()
        {
            // Overrides must call the base method to clear IsPlacement.
            mIsPlacement = false;
        }


        /// <summary>
        /// Returns false so unhandled event codes report as not handled; subclasses return true for
        /// the codes they consume.
        /// </summary>
        public virtual bool DispatchEvent(string[] tokens)
        {
            return false;
        }


        public virtual void OnBasePropertySet(string name, object value)
        {
            if (OnBaseProperty != null)
            {
                OnBaseProperty(name, value);
            }
        }


        protected void AddToContextCount()
        {
            if (!mAddedToCountContext)
            {
                mAddedToCountContext = true;
                Context tally = Context.Root.Get(OBJECT_TALLY_PATH);
                // The keys are the context's type.tag, or NO_TAG when it is missing, and the
                // runtime class name. A BaseFleetController, for example, adds one to
                // type.BaseFleetController.
                ChangeTallyContext(tally.Get("tag"), GetTagContextCountPath(), 1);
                ChangeTallyContext(tally.Get("type"), GetTypeContextCountPath(), 1);
            }
        }


        protected void RemoveFromContextCount()
        {
            if (mAddedToCountContext)
            {
                mAddedToCountContext = false;
                Context tally = Context.Root.Get(OBJECT_TALLY_PATH);
                ChangeTallyContext(tally.Get("tag"), GetTagContextCountPath(), -1);
                ChangeTallyContext(tally.Get("type"), GetTypeContextCountPath(), -1);
            }
        }


        private void ChangeTallyContext(Context context, string path, int increment)
        {
            // A missing count starts at 0, so the first add stores 1.
            int currentCount = context.GetValueOrElse(path, 0);
            context[path] = currentCount + increment;
        }


        private string GetTagContextCountPath()
        {
            return CurrentContext.GetValueOrElse("type.tag", "NO_TAG");
        }


        private string GetTypeContextCountPath()
        {
            return GetType().Name;
        }
    }
}
