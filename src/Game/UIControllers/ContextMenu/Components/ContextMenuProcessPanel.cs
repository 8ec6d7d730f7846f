namespace Game.UIControllers.ContextMenu.Components
{
	using UnityEngine;
	using Lib.Engine.Components;

	/// <summary>
	/// Panel with text labels and one image bound to context paths.
	/// </summary>
	public class ContextMenuProcessPanel : ContextMenuPanel
	{
		// Keep track of the labels so we can update the content
		private ContextLabelComponent[] mLabels;
		// Found texture component for the image sprite container
		private UITextureComponent mTexture;
		
		public GameObject ImageSpriteContainer;
		
		public override void Init(ContextMenuController c)
		{
			// Grab all of the child labels that exist.
			mLabels = this.GetComponentsInChildren<ContextLabelComponent>(true);
			
			// Get the first texture component, should be the only one
			mTexture = ImageSpriteContainer.GetComponentsInChildren<UITextureComponent>(true)[0];
			
			base.Init(c);
		}
		
		public override void Clear()
		{
			foreach (var component in mLabels)
			{
				GameObject go = component.gameObject;
				// Labels come from GetComponentsInChildren, so each entry's game object carries
				// the label it was found on.
				ContextLabelComponent label = go.GetComponent<ContextLabelComponent>();
				label.SetDynamicBind(false);
				label.SetText(string.Empty);
				ContextPathComponent path = go.GetComponent<ContextPathComponent>();
				path.Path = string.Empty;
			}
			mTexture.SetRootPath(string.Empty);
			
			
			NGUITools.SetActive(ImageSpriteContainer, false);
			
			base.Clear();
		}

		public void SetImage(string atlas, string value)
		{
			if(string.IsNullOrEmpty(atlas) || string.IsNullOrEmpty(value))
			{
				// Only logs; the image is still shown with whatever atlas and image were given.
				Debug.Log("!! Atlas or Image is empty - ATLAS: " + atlas + "-IMAGE:" + value);
			}

			NGUITools.SetActive(ImageSpriteContainer, true);
			mTexture.SetImageAndPath(atlas, value);
		}

		public override void SetLabel(string value, bool isDynamic, string context)
		{
			SetLabel(0, value, isDynamic, context);
		}

		// Note that this is called for each child when the object is created.
		// Required to dynamically set the content of a child panel
		public override void SetLabel(int pos, string value, bool isDynamic, string context)
		{
			if (mLabels == null || mLabels.Length == 0)
				return;
			
			// Out of range positions go to the first or last label instead of throwing.
			pos = Mathf.Clamp(pos, 0, mLabels.Length - 1);
			
			var path = mLabels[pos].GetComponent<ContextPathComponent>();
			var label = mLabels[pos].GetComponent<ContextLabelComponent>();
			
			if (label)
			{
				label.SetDynamicBind(isDynamic);
				label.SetText(value);
				// An empty context keeps the label's previous binding path.
				if (!string.IsNullOrEmpty(context))
				{
					path.Path = context;
				}
			}
		}
	}
}
