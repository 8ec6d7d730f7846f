/*
 * Follows whether the store is open from server events and notifies listeners. An "s" event marks
 * the store open and fills in missing type references once per instance, then raises
 * OnStoreDataLoaded. An "sc" event marks it closed and raises OnStoreClosed. Open, close and
 * purchase requests go out through BaseComms.
 */
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;

using Hash = System.Collections.Generic.Dictionary<string, object>;

namespace Game.Controllers.Base
{
	public class StoreController : BaseObjectController
	{
		public event System.Action OnStoreDataLoaded;
		public event System.Action OnStoreClosed;
	    private bool mStoreOpened = false;
		private bool mTypeDataInitialised;

		public bool IsOpen
		{
			get { return mStoreOpened; }
		}

	    public override void Init(BaseController controller, string context, bool isPlacement)
	    {
		    base.Init(controller, context, isPlacement);
	    }

		public override bool DispatchEvent(string[] tokens)
		{
			switch(tokens[2])
			{
			case "s":
				ResponseOnStoreDataLoaded();
				return true;
			case "sc":
				ResponseOnStoreClosed();
				return true;
			}
			return base.DispatchEvent(tokens);
		}

        public void ResponseOnStoreDataLoaded()
        {
            mStoreOpened = true;
			if(!mTypeDataInitialised)
			{
				InjectSubObjTypeInformation();
			}
			if (OnStoreDataLoaded != null)
				OnStoreDataLoaded();
        }

		private void InjectSubObjTypeInformation()
		{
			// Each sub-object under "instances.base.<Id>.obj" that has no raw type gets one from
			// its key; for example, objId "x" becomes ">!/objects.x".
			Context subInstCtx = Context.Root.Get("instances.base." + Id + ".obj");
			foreach(string objId in subInstCtx.Keys)
			{
				Context subObjCtx = subInstCtx.Get(objId);
				if(subObjCtx != null)
				{
					object type;
					subObjCtx.TryGetValue("type", out type);
					if(subObjCtx.GetRawValue("type") == null )
					{
						subObjCtx["type"] = ">!/objects." + objId;
						//backwards compatible with civil and shipyard classes too
						string resourceType;
						subObjCtx.TryGetValue("type.resource", out resourceType);
						// A resourceType is only added when "type.resource" is present and
						// non-empty.
						if(subObjCtx.TryGetValue("type.resource", out resourceType) && !string.IsNullOrEmpty(resourceType))
						{
							//there is no good default for resourceType
							subObjCtx["resourceType"] = ">!/objects." + resourceType;
						}
					}
				}
			}
			// Set after the loop, so later "s" events skip the injection.
			mTypeDataInitialised = true;
		}

		public void StoreDataChanged()
		{

		}

        public void ResponseOnStoreClosed()
        {
            mStoreOpened = false;
			if (OnStoreClosed != null)
				OnStoreClosed();
        }

	    public bool OpenStore()
		{
			// Only sends the request; IsOpen changes when the "s" event arrives.
			RootView.Inst.BaseComms.Store();
			return false;
		}

		public void CloseStore()
		{
			// The close request is skipped when there is no id, when the controller is disposed or
			// when BaseComms is absent.
			if (!string.IsNullOrEmpty(Id) && !IsDisposed && RootView.Inst.BaseComms != null)
			{
				RootView.Inst.BaseComms.CloseStore(Id);
			}
		}

		public void PurchaseFromStore(string itemId)
		{
			RootView.Inst.BaseComms.PurchaseFromStore(Id, itemId);
		}
    }
}
