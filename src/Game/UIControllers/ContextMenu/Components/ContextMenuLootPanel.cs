/*
 * Builds a row of up to a few loot icons for the current context-menu target and routes a press on
 * one to the matching info dialog. OnAddPanel fills the serialized m_Items slots from the target's
 * general loot table, then optionally adds one blueprint slot from its loot table. It records each
 * counted slot in mCurrentItems in the same order, so OnItemPressed can map a slot index back to
 * its tag, type and data path. The panel is kept only when at least one slot was counted.
 */
namespace Game.UIControllers.ContextMenu.Components
{
	using UnityEngine;
	using System.Collections.Generic;
	using global::Game.Entity;

	public class ContextMenuLootPanel : ContextMenuPanel
	{
		/// <summary>
		/// One prefab slot: PathComponent points the slot at a loot entry, SubPathComponent selects
		/// the child holding the item type, and TextureObject is resized per entry kind.
		/// </summary>
		[System.Serializable]
		public struct LootItem
		{
			public Lib.Engine.Components.ContextPathComponent PathComponent;
			public UITextureComponent TextureComponent;
			public UITexture TextureObject;
			public Lib.Engine.Components.ContextPathComponent SubPathComponent;
		}
		
		[SerializeField]
		LootItem[] m_Items;
		
		/// <summary>
		/// Pixel size for a plain loot icon; entries tagged LootTable use m_BlueprintSize instead.
		/// </summary>
		[SerializeField]
		int m_LootSize = 50;
		
		[SerializeField]
		int m_BlueprintSize = 60;
		
		/// <summary>
		/// Cap on entries from the items list and on whether the blueprint entry is tried; the old
		/// keyed format is not checked against it and stops once every slot in m_Items is used.
		/// </summary>
		int mMaxItems = 4;
		
		/// <summary>
		/// Parallel to the filled m_Items slots: entry i describes slot i. Rebuilt on every
		/// DisplayLootItems call.
		/// </summary>
		List<DisplayedLootItem> mCurrentItems = null;
		
		private struct DisplayedLootItem {
			public string Tag;
			public string Type;
			public string FullPath; 
		}
		
		public override int GetHeight() { return 75; }
		
		public override bool OnAddPanel() {
			// Returning false tells the expandable container not to add this panel.
			int numLootItems = DisplayLootItems(); 
			return numLootItems > 0;
		}
		
		// Set-up loot layer display
		int DisplayLootItems()
		{
			// Items carry optional minVersion and maxVersion; only those whose range includes this
			// value are shown.
			int loot_version = Lib.Core.Utils.Singleton<RootView>.Inst.GameFeatures.GetVersion("loot");
			int numLootItemsDisplayed = 0;
            
			// Hide every slot first so slots left over from a previous target do not stay visible.
			foreach(LootItem i in m_Items) {
				i.PathComponent.gameObject.SetActive(false);
			}
			
			mCurrentItems = new List<DisplayedLootItem>();

			Lib.Engine.GameData.Context miningContext = this.mController.CurrentContextTarget().CurrentContext;
					
			#region Loot Table Item Layer 
			string generalLootTable = miningContext.GetValueOrElse("fleetTemplate.generalLoot", string.Empty);
			if(!string.IsNullOrEmpty(generalLootTable))
			{
				var lootTable = Lib.Engine.GameData.Context.Root.Get("lootTables." + generalLootTable);
				// A table whose "items" is a list uses the newer format; anything else is treated
				// as keys mapping directly to entries with a "type" child.
				if (!(lootTable.Exists("items") is Lib.Engine.GameData.ContextList))
				{
					// This is old version not array of contexts
					foreach(var key in lootTable.Keys)
					{
						var typeContext = lootTable.Exists(key + ".type") as Lib.Engine.GameData.Context;
						if (typeContext == null)
						{
							// Not a valid item continue
							continue;
						}

						string path = string.Empty;
						string tag = string.Empty;
						string type = string.Empty;

						// For table "ore" and key "gem" this yields "/lootTables.ore.gem.type", so
						// the slot binds straight to the type context.
						path = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("/lootTables.").Append(generalLootTable).Append(".").Append(key).Append(".type").ToString();

						tag = typeContext.GetValueOrElse("tag", string.Empty);
						type = typeContext.GetValueOrElse("type", string.Empty);

						// A nested loot table with nothing valid in it is skipped without using a
						// slot.
						if (tag == "LootTable" && !global::Game.Utils.LootHelper.TableHasValidItem(type)) {
							continue;
						}

						// This format is bounded only by the slot count, not by mMaxItems.
						if (numLootItemsDisplayed >= m_Items.Length) {
							break;
						}

						if (tag == "LootTable") {
							m_Items[numLootItemsDisplayed].TextureObject.width = m_BlueprintSize;
							m_Items[numLootItemsDisplayed].TextureObject.height = m_BlueprintSize;
						} else {
							m_Items[numLootItemsDisplayed].TextureObject.width = m_LootSize;
							m_Items[numLootItemsDisplayed].TextureObject.height = m_LootSize;
						}

						m_Items[numLootItemsDisplayed].SubPathComponent.Path = string.Empty;
						m_Items[numLootItemsDisplayed].PathComponent.Path = path;
						m_Items[numLootItemsDisplayed].PathComponent.gameObject.SetActive(true);

						// The slot is filled and activated before this check; if it fails the
						// counter does not advance, so the next entry overwrites the same slot.
						if(global::Game.Utils.LootHelper.CanDisplayLootTable(Lib.Engine.GameData.Context.Root.Exists(path) as Lib.Engine.GameData.Context)){
							mCurrentItems.Add (new DisplayedLootItem() { Tag = tag, FullPath = path, Type = type });
							numLootItemsDisplayed++;
						}
					}
					
				} else {
					var items = lootTable.Exists("items") as Lib.Engine.GameData.ContextList;
					foreach(var item in items.GetKeyValueIterator()) {
						var context = item.Value as Lib.Engine.GameData.Context;
						// Not a valid item continue
						if (context == null)
							continue;
						
						// Mission items are skipped entirely and take no slot.
						if (context.GetValueOrElse("category", string.Empty) == "mission") {
							// we cant do anything with the items
							continue;
						}
						
						// Defaults make missing bounds open: minVersion 0 and maxVersion
						// int.MaxValue. With version 3, an item with minVersion 2 and maxVersion 2
						// is skipped.
						if (context.GetValueOrElse("minVersion", 0) > loot_version || context.GetValueOrElse("maxVersion", int.MaxValue) < loot_version) {
							// This item aint supported on this version
							continue;
						}
						
						if (numLootItemsDisplayed >= mMaxItems) {
							break;
						}
						
						// For table "ore" and list key 2 this yields "/lootTables.ore.items.2";
						// SubPathComponent "type" then selects the type child.
						string path = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("/lootTables.").Append(generalLootTable).Append(".items.").Append(item.Key).ToString();
						string tag = context.GetValueOrElse("type.tag", string.Empty);
						string type = context.GetValueOrElse("type.type", string.Empty);
						
						if (tag == "LootTable" && !global::Game.Utils.LootHelper.TableHasValidItem(type)) {
							continue;
						}

						if (tag == "LootTable") {
							m_Items[numLootItemsDisplayed].TextureObject.width = m_BlueprintSize;
							m_Items[numLootItemsDisplayed].TextureObject.height = m_BlueprintSize;
						} else {
							m_Items[numLootItemsDisplayed].TextureObject.width = m_LootSize;
							m_Items[numLootItemsDisplayed].TextureObject.height = m_LootSize;
						}
						
						m_Items[numLootItemsDisplayed].SubPathComponent.Path = "type";
						m_Items[numLootItemsDisplayed].PathComponent.Path = path;
						m_Items[numLootItemsDisplayed].PathComponent.gameObject.SetActive(true);

                        if(global::Game.Utils.LootHelper.CanDisplayLootTable(Lib.Engine.GameData.Context.Root.Exists(path) as Lib.Engine.GameData.Context)){
                            mCurrentItems.Add (new DisplayedLootItem() { Tag = tag, FullPath = path, Type = type });
                            numLootItemsDisplayed++;
                        }
                    }
				}
			}
			#endregion
			
			#region Loot Blueprint Layer
			// The blueprint slot is only tried while fewer than mMaxItems slots are counted.
			string blueprintLootTable = miningContext.GetValueOrElse("fleetTemplate.loot", string.Empty);
			if(numLootItemsDisplayed < mMaxItems && !string.IsNullOrEmpty(blueprintLootTable))
			{
				var lootTable = Lib.Engine.GameData.Context.Root.Get("lootTables." + blueprintLootTable);
				bool visibleBlueprint = false;
				var items = lootTable.Exists("items") as Lib.Engine.GameData.ContextList;
				if (items != null) {
					// One supported item is enough; the slot then represents the whole blueprint
					// table rather than a single item.
					foreach(var loot_item in items.GetValueIterator()) {
						var context = loot_item as Lib.Engine.GameData.Context;
						// Not a valid item continue
						if (context == null)
							continue;
						
						if (context.GetValueOrElse("minVersion", 0) > loot_version || context.GetValueOrElse("maxVersion", int.MaxValue) < loot_version) {
							// This item aint supported on this version
							continue;
						}
						
						visibleBlueprint = true;
						break;
					}
				}
				
				if (visibleBlueprint) {
					m_Items[numLootItemsDisplayed].TextureObject.width = m_BlueprintSize;
					m_Items[numLootItemsDisplayed].TextureObject.height = m_BlueprintSize;
					
					m_Items[numLootItemsDisplayed].SubPathComponent.Path = string.Empty;
					m_Items[numLootItemsDisplayed].PathComponent.Path = "/lootTables." + blueprintLootTable;
					m_Items[numLootItemsDisplayed].PathComponent.gameObject.SetActive(true);
					
					if(global::Game.Utils.LootHelper.CanDisplayLootTable(Lib.Engine.GameData.Context.Root.Exists(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("/lootTables.").Append(blueprintLootTable).ToString()) as Lib.Engine.GameData.Context)){
						// Type holds the table name so OnItemPressed can open a loot dialog for
						// the whole table.
						mCurrentItems.Add (new DisplayedLootItem() { Tag = "LootTable", Type = blueprintLootTable, FullPath = "/lootTables." + blueprintLootTable });
						numLootItemsDisplayed++;
					}
				}
			}
			#endregion
						
			return numLootItemsDisplayed;
		}
		
		public void OnItemPressed(int index) {
			// Indexes past the counted entries, such as a slot filled but rejected by the display
			// check, are ignored.
			if(index > mCurrentItems.Count - 1){
				return;	
			}
			
			var item = mCurrentItems[index];
			// Tags other than these three do nothing when pressed.
			if(item.Tag == "MysteryBox"){
				Lib.Core.Utils.Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(item.Type, item.FullPath, RootView.LAYER_PRIMARY_DIALOGS, 0);
			}else if(item.Tag == "LootTable"){
				Lib.Core.Utils.Singleton<GameEventManager>.Inst.SpawnLootDialog( new List<string>(){item.Type} );
			}else if(item.Tag == "Blueprint"){
				// Blueprint types are looked up under "objects.", e.g. type "drill" opens
				// "objects.drill".
				Lib.Core.Utils.Singleton<GameEventManager>.Inst.SpawnBlueprintsInfoPopup(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("objects.").Append(item.Type).ToString());
			}
		}
	}
}
