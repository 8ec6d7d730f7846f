using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components {
	/// <summary>
	/// Used to display an simple image with an Atlas and a Sprite name. If the name is not null it overrides the inspector
	/// version. There is no need to specify the extension for the atlas. However it is designed to also work with any extension name provided.
	/// Will fail if the atlas is not found.</summary>
	[RequireComponent(typeof(UISprite))]
	[AddComponentMenu("Context/Context Atlas and Sprite")]
	public class ContextAtlasAndSprite : ContextBindComponent
	{
		/// <summary>
		/// Show graphic using two format strings. Supports two arguments, but can be one with the second one null. e.g. "{}/{}"</summary>
		[SerializeField] string AtlasPath;
		
		/// <summary>
		/// Show graphic using two format strings. Supports two arguments, but can be one with the second one null. e.g. "{0}/{1}"</summary>
		[SerializeField] string SpriteName;
		
		string mBindString;
		UISprite mSprite;

		// state tracking: not related to serialized values so they are not serialized (causes issues with Undo & Redo)
		UIAtlas mLastAtlas;
		string mLastAtlasPath;
		
		/// <summary>
		/// Target Sprite</summary>
		protected UISprite TargetSprite
		{
			get
			{
				if(mSprite == null)
				{
					mSprite = GetComponent<UISprite>();
					DebugUtils.Assert(mSprite != null, "mSprite is null");
				}
				return mSprite;
			}
		
		}

		public override string GetBindString()
		{
			return mBindString;
		}
		
		///<summary>
		///Sets the atlas and sprite after initialization. Forces a rebind</summary>
		public void SetAtlasAndSprite(string atlas, string sprite)
		{
			AtlasPath = atlas;
			SpriteName = sprite;
			mBindString = StringUtil.EmptyStringBuilder.Append(AtlasPath).Append(SpriteName).ToString();
			ForceFullRebind();
		}

		protected override void Start()
		{
			mBindString = StringUtil.EmptyStringBuilder.Append(AtlasPath).Append(SpriteName).ToString();
			base.Start();
		}
		
		/// <summary>
		/// Skips the update when the atlas path did not resolve: it is empty, unchanged, or still
		/// holds a '[' token. It also skips when there is no sprite name.
		/// </summary>
		protected override void UpdateValue(Context context)
		{
			string atlas = context.Process(AtlasPath);
			
			// NOTE: a null sprite name is acceptable, but not going to do
			// anything right now
			if(string.IsNullOrEmpty(atlas) || atlas == AtlasPath ||
			   	string.IsNullOrEmpty(SpriteName) || atlas.IndexOf('[') != -1)
			{
				return;
			}
			
			// A new atlas path hides the sprite until the load finishes, so no stale sprite from
			// the old atlas is shown.
			if(mLastAtlasPath != atlas)
			{
				mLastAtlas = null;
				
				mLastAtlasPath = atlas;
				TargetSprite.enabled = false;
				
				// The path is passed along with the load, and OnAtlasLoaded compares it to
				// mLastAtlasPath. Loads that overlap can finish out of order.
				Singleton<DataManager>.Inst.Load<Context, string>(atlas, OnAtlasLoaded, context, atlas);
			}
			else if(mLastAtlas != null)
			{
				// Atlas already bound, just update sprite name
				string sprite = context.Process(SpriteName);
				
				TargetSprite.spriteName = sprite;
				TargetSprite.enabled = true;
			}
		}

		/// <summary>
		/// Invokes when atlas loaded
		/// </summary>
		/// <param name="atlasObj">Atlas object which have loaded</param>
		/// <param name="context">Used context</param>
		/// <param name="atlasPath">Atlas path</param>
		protected void OnAtlasLoaded(object atlasObj, Context context, string atlasPath)
		{
			// The load callback can arrive after this component has been destroyed.
			if(IsDestroyed())
			{
				return;
			}
			
			// An older load that finishes late is ignored.
			if(atlasPath != mLastAtlasPath)
			{
				return;
			}
			
			DebugUtils.Assert(atlasObj is GameObject, "OnAtlasLoaded: atlasObj is not a GameObject");
	
			mLastAtlas = ((GameObject)atlasObj).GetComponent<UIAtlas>();
			// A loaded object with no UIAtlas leaves the sprite disabled.
			if(mLastAtlas != null)
			{
				string sprite = context.Process(SpriteName);
				
				TargetSprite.atlas = mLastAtlas;
				TargetSprite.spriteName = sprite;
				TargetSprite.enabled = true;
			}
		}
	}
}
