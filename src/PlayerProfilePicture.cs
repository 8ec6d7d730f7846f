/*
 * Shows a player's avatar on a UITexture, taking the avatar id from a bound context string or a
 * direct Init call. Images come from AvatarLoader through a short-lived helper that holds only a
 * weak reference to the component, so a pending load does not keep the component alive. An
 * arriving image is applied only if it still matches the current id, and an id of -1 stands for
 * the default avatar.
 */
using UnityEngine;

using System;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;

using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using Lib.Engine.Components;

[AddComponentMenu("Context/AvatarImageContext")]
public class PlayerProfilePicture : ContextBindComponent
{
	private static Logger log = Log.GetLoggerForClass(typeof(PlayerProfilePicture));

	private static int internalIdCounter = 0;
	/// <summary>
	/// Each instance takes the next counter value when constructed; the value only tags log lines.
	/// </summary>
	private int internalId = internalIdCounter++;

	public string BindString = string.Empty;

	private UITexture mTex;

	private int mAvatarId = -1;
	public int AvatarId
	{
		get
		{
			return mAvatarId;
		}
		set
		{
			log.Info("InternalID: ", internalId, " Set Avatar ID: ", mAvatarId, " -> ", value);
			mAvatarId = value;
		}
	}

	private sealed class WeakRefLoadProfilePicCall : SyviTia
	{
		System.WeakReference mComponentWeakRef;

		/// <summary>
		/// The loader's callback holds this helper rather than the component. The helper stays
		/// reachable through that callback even though the caller discards it.
		/// </summary>
		internal WeakRefLoadProfilePicCall(PlayerProfilePicture cmp, int id, bool download)
		{
			mComponentWeakRef = new System.WeakReference(cmp);

			if(download)
			{
				Singleton<AvatarLoader>.Inst.GetAvatarImage(id, OnAvatarLoaded);
			}
			else 
			{
				Singleton<AvatarLoader>.Inst.AddCallbackWithoutTriggeringDownload(id, OnAvatarLoaded);
			}
		}

		void OnAvatarLoaded(int id, Texture2D tex)
		{
			System.WeakReference weak = mComponentWeakRef;
			// Clearing the reference turns any second call into a no-op.
			mComponentWeakRef = null; // ok because this is called only once

			if (weak != null && weak.IsAlive)
			{
				PlayerProfilePicture profilePic = weak.Target as PlayerProfilePicture;
				if (profilePic != null)
				{
					profilePic.OnAvatarLoaded(id, tex);
				}
			}
		}
	}

	public void Init(int id, bool force = false)
	{
		// Repeating the current id is ignored unless force is set, which requests the image again.
		if(!force && AvatarId == id)
		{
			return;
		}

		log.Info("Init. mAvatarId: ", AvatarId, " -> ", id, "\n", Environment.StackTrace);

		// If this is not a default avatar then check preload
		if(AvatarId != -1 && !Singleton<AvatarLoader>.Inst.IsAvatarAlreadyLoaded(id))
		{
			// The old picture is replaced by the default at once, so it does not stay on screen
			// while the new id downloads.
			ResetToDefaultAvatar();
		}

		AvatarId = id;

		if (mTex == null)
		{
			mTex = base.gameObject.GetComponent<UITexture>();
		}

		if (mTex != null)
		{
			// Starts the download, and OnAvatarLoaded sets the texture later. If no UITexture is
			// found, no request is made.
			new WeakRefLoadProfilePicCall(this, id, true);
		}
	}

	public void SetBindString(string value)
	{
		BindString = value;
		ForceFullRebind();
	}
	
	public override string GetBindString()
	{
		return BindString;
	}
	
	protected override void UpdateValue(Context context)
	{
		int id;
		
		// The bound string is resolved through the context, for example to "42", and parsed; Init
		// then does nothing if 42 is already the current id.
		bool success = Int32.TryParse(context.Process(BindString), out id);
		
		if (success)
		{
			Init(id);
		}
		else
		{
			log.Warn("could not parse id from context string: " + BindString);
		}
	}

	public void AddCallbackWithoutTriggeringDownload()
	{
		// Registers for the current AvatarId without starting a download, so the picture updates
		// when another request for that id completes.
		new WeakRefLoadProfilePicCall(this, AvatarId, false);
	}

	private void OnAvatarLoaded(int id, Texture2D tex)
	{
		log.Warn("Avatar id: ", AvatarId, " received image for: ", id);

		// -1 is a loaded default avatar, nothing to check so just apply it
		if(AvatarId == id || id < 0)
		{
			mTex.mainTexture = tex;
		}
		else
		{
			// With AvatarId 7, a late image for id 5 arrives here and is only logged, so an older
			// request that finishes last cannot overwrite the newer picture.
			log.Warn("Expected avatar ", AvatarId, " got ", id);
		}
	}

	public void ResetToDefaultAvatar()
	{
		var defaultTex = Singleton<AvatarLoader>.Inst.DefaultAvatarImage;
		
		// If the loader has no default image, the picture stays as it is.
		if(defaultTex != null)
		{
			OnAvatarLoaded(-1, defaultTex);
		}
	}
}
