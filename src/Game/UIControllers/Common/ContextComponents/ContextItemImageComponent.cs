/*
 * Shows an item's image either through a UITextureComponent or, for formations, through a child
 * ContextFormationPositionMap, switching which of the two objects is active. The bind string
 * watches the piece counts under an optional path prefix, so a change in count re-runs
 * UpdateValue. GameContextUtils.GetTypeImageInfo supplies the root path, icon and blueprint piece
 * paths used by both branches. The editor menu action builds the formation child and wires it in.
 */
using Lib.Engine.Attributes;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers.FleetFormation.Components;
using Game.Utils;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
	public sealed class ContextItemImageComponent : ContextBindComponent
	{
		public override string GetBindString()
		{
			string prefix = string.Empty;
			if (!string.IsNullOrEmpty(this.m_PathToType))
			{
				prefix = this.m_PathToType + ".";
			}
			// With m_PathToType "item" this gives "[item.instance.curPieces][item.pieces]"; with
			// it empty, "[instance.curPieces][pieces]".
			return StringUtil.EmptyStringBuilder.Append('[').Append(prefix).Append("instance.curPieces][").Append(prefix).Append("pieces]").ToString();
		}

		protected override void UpdateValue(Context context)
		{
			// Without a texture component nothing is updated at all, the formation branch
			// included.
			if (this.m_UITextureComponent != null)
			{
				string prefix = string.Empty;
				string tag;
				string completedItemTag;
				if (!string.IsNullOrEmpty(this.m_PathToType))
				{
					prefix = this.m_PathToType + ".";
					tag = context.GetValueOrElse(prefix + "tag", string.Empty);
					completedItemTag = context.GetValueOrElse(prefix + "completedItem.tag", string.Empty);
				}
				else
				{
					tag = context.GetValueOrElse("tag", string.Empty);
					completedItemTag = context.GetValueOrElse("completedItem.tag", string.Empty);
				}
				GameContextUtils.ContextImageInfo typeImageInfo = GameContextUtils.GetTypeImageInfo(context, tag, prefix, this.m_Flags);
				// A blueprint counts as a formation when the item it completes is tagged
				// "Formation".
				if (tag == "Formation" || (tag == "Blueprint" && completedItemTag == "Formation"))
				{
					// With no formation component assigned, a formation falls through and is shown
					// as a plain texture.
					if (this.m_FormationComponent != null)
					{
						this.m_FormationComponent.gameObject.SetActive(true);
						this.m_UITextureComponent.gameObject.SetActive(false);
						this.m_FormationComponent.SetPath(typeImageInfo.ItemRootPath, typeImageInfo.BlueprintPieces, typeImageInfo.BlueprintTotalPieces);
						return;
					}
				}
				// Hides a formation child that may be left active from an earlier item before the
				// texture is shown.
				if (this.m_FormationComponent != null)
				{
					this.m_FormationComponent.gameObject.SetActive(false);
					this.m_UITextureComponent.gameObject.SetActive(true);
				}
				this.m_UITextureComponent.SetImageAndPath(typeImageInfo.ItemRootPath, typeImageInfo.ItemIcon);
			}
		}

		[ContextMenu("Create Formation Components")]
		[ExecuteInEditMode]
		public void CreateFormationComponents()
		{
			// Adds the HandleFormations bit to the flags that UpdateValue passes to
			// GetTypeImageInfo.
			this.m_Flags |= GameContextUtils.TypeImageInfoFlags.HandleFormations;
			GameObject formationObject = new GameObject();
			formationObject.transform.SetParent(base.transform, false);
			formationObject.name = "FormationComponent";
			formationObject.layer = base.gameObject.layer;
			UIWidget uiwidget = formationObject.AddComponent<UIWidget>();
			FormationPositionMap formationMap = formationObject.AddComponent<FormationPositionMap>();
			ContextFormationPositionMap contextFormationPositionMap = formationObject.AddComponent<ContextFormationPositionMap>();
			contextFormationPositionMap.SetFormationMap(formationMap);
			this.m_FormationComponent = contextFormationPositionMap;
			// Copies depth, size and local position from the existing UITexture, so the formation
			// widget fills the same area it replaces.
			if (this.m_UITextureComponent != null)
			{
				UITexture component = this.m_UITextureComponent.GetComponent<UITexture>();
				if (component != null)
				{
					uiwidget.depth = component.depth;
					uiwidget.width = component.width;
					uiwidget.height = component.height;
					uiwidget.transform.localPosition = component.transform.localPosition;
				}
			}
		}

		[SerializeField]
		private UITextureComponent m_UITextureComponent;

		[SerializeField]
		private ContextFormationPositionMap m_FormationComponent;

		[BitMask(typeof(GameContextUtils.TypeImageInfoFlags))]
		[SerializeField]
		private GameContextUtils.TypeImageInfoFlags m_Flags;

		[SerializeField]
		private string m_PathToType = string.Empty;
	}
}
