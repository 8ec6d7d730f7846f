using Lib.Engine.Attributes;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers.FleetFormation.Components;
using Game.Utils;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
	/// <summary>
	/// Shows an item icon, or for formations and formation blueprints switches to the formation
	/// layout component instead.
	/// </summary>
	public sealed class ContextItemImageComponent : ContextBindComponent
	{
		public override string GetBindString()
		{
			string text = string.Empty;
			if (!string.IsNullOrEmpty(this.m_PathToType))
			{
				// The optional type path becomes a prefix, e.g. "ship" gives
				// "[ship.instance.curPieces][ship.pieces]".
				text = this.m_PathToType + ".";
			}
			return StringUtil.EmptyStringBuilder.Append('[').Append(text).Append("instance.curPieces][").Append(text).Append("pieces]").ToString();
		}

		protected override void UpdateValue(Context context)
		{
			if (this.m_UITextureComponent != null)
			{
				string text = string.Empty;
				string text2;
				string valueOrElse;
				if (!string.IsNullOrEmpty(this.m_PathToType))
				{
					text = this.m_PathToType + ".";
					text2 = context.GetValueOrElse(text + "tag", string.Empty);
					valueOrElse = context.GetValueOrElse(text + "completedItem.tag", string.Empty);
				}
				else
				{
					text2 = context.GetValueOrElse("tag", string.Empty);
					valueOrElse = context.GetValueOrElse("completedItem.tag", string.Empty);
				}
				GameContextUtils.ContextImageInfo typeImageInfo = GameContextUtils.GetTypeImageInfo(context, text2, text, this.m_Flags);
				// A blueprint counts as a formation only when its completed item is tagged
				// "Formation".
				if (text2 == "Formation" || (text2 == "Blueprint" && valueOrElse == "Formation"))
				{
					if (this.m_FormationComponent != null)
					{
						this.m_FormationComponent.gameObject.SetActive(true);
						this.m_UITextureComponent.gameObject.SetActive(false);
						this.m_FormationComponent.SetPath(typeImageInfo.ItemRootPath, typeImageInfo.BlueprintPieces, typeImageInfo.BlueprintTotalPieces);
						// Returns early so the texture path below is not set while the formation
						// view is shown.
						return;
					}
				}
				// Reached for non-formations, or for formations when no formation component
				// exists, which fall back to the texture.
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
			// Formation handling is turned on here so the image info carries the blueprint piece
			// paths the new component needs.
			this.m_Flags |= GameContextUtils.TypeImageInfoFlags.HandleFormations;
			GameObject gameObject = new GameObject();
			gameObject.transform.SetParent(base.transform, false);
			gameObject.name = "FormationComponent";
			gameObject.layer = base.gameObject.layer;
			UIWidget uiwidget = gameObject.AddComponent<UIWidget>();
			FormationPositionMap formationMap = gameObject.AddComponent<FormationPositionMap>();
			ContextFormationPositionMap contextFormationPositionMap = gameObject.AddComponent<ContextFormationPositionMap>();
			contextFormationPositionMap.SetFormationMap(formationMap);
			this.m_FormationComponent = contextFormationPositionMap;
			if (this.m_UITextureComponent != null)
			{
				UITexture component = this.m_UITextureComponent.GetComponent<UITexture>();
				if (component != null)
				{
					// Copies the texture's depth, size and position so the formation layout draws
					// in the same spot.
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
