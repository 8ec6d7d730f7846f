/*
 * Draws a formation as a grid of ship slot icons inside this object's UIWidget. Init clears the
 * earlier icons and bounds, derives the formation's config name from its "rootPath", and finds the
 * matching entry in the FleetFormationParams held by the FleetFormationEditor on the "Debugging"
 * scene object. It then records that entry's positions and x/y bounds and asks DataManager for the
 * ship icon prefab. The callback builds one icon per position, raises OnFormationIconsLoaded and
 * places the icons, scaling them to fit the map. SetFormationState, SetEquipped and SetFlag
 * restyle icons afterwards and do nothing while mShipIconControllers is null.
 */
using System;
using Game.Params;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;
using Lib.Engine.GameData;

namespace Game.UIControllers.FleetFormation.Components
{
	public class FormationPositionMap : TaldevexBehaviour 
	{
		/// <summary>
		/// Starting icon size in pixels; each Init resets mIconSize to this value, and
		/// PositionShipIcons can only shrink it from there.
		/// </summary>
		[SerializeField] private int mDefaultIconSize	 = 30;
		[SerializeField] private Color mUnEquippedTextColour = Color.black;
		[SerializeField] private Color mEquippedTextColour = Color.white;
		
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass (typeof (FormationPositionMap));
		public event Action OnFormationIconsLoaded;

		private int mIconSize			   = 30;
		
		/// <summary>
		/// Raw formation positions, used when there are no override positions; their smallest
		/// spacing defines one grid step.
		/// </summary>
		private Vector2[] mFormationPos;
		/// <summary>
		/// Override positions are treated as already in grid units: they are multiplied by the icon
		/// size without being centred.
		/// </summary>
		private Vector2[] mOverriddenFormationPos;

		private FormationIcon[] mShipIconControllers;
		
		private int mNumShips;
		
		/// <summary>
		/// Bounds of the positions in use. They are reset to 0 rather than to the first point, so
		/// they always include the origin; for example x values 1..3 give mMinX 0 and mMaxX 3.
		/// </summary>
		private float mMinX;
		private float mMinY;
		private float mMaxX;
		private float mMaxY;
		
		private UIWidget   mMapWidget;
		
		private bool	mPosOverridden;
		
		private string	mFormationIconType;
		
		private bool 	mShowIndex;
		
		
		/// <summary>
		/// Destroys the icons tracked for the previous formation; at this point mNumShips still
		/// holds that formation's count.
		/// </summary>
		private void ClearFormationData()
		{
			mMinX = 0f;
			mMinY = 0f;
			mMaxX = 0f;
			mMaxY = 0f;
			mIconSize = mDefaultIconSize;
			
			mPosOverridden = false;
			
			if (mShipIconControllers != null)
			{
				for (int i = 0; i < mNumShips; i++)
				{
					if (mShipIconControllers[i] != null)
					{
						NGUITools.Destroy (mShipIconControllers[i].gameObject);
					}
				}
				
				mShipIconControllers = null;
			}
		}

		public void Init (string formationType, string formationIconType = "unequipped", bool showIndex = false)
		{
			ClearFormationData();

			mFormationIconType = formationIconType;
			mShowIndex		   = showIndex;
			
			// The map's own UIWidget supplies the pixel area and base depth for the icons, so this
			// object needs that component.
			if (mMapWidget == null)
			{
				UIWidget widget = gameObject.GetComponent<UIWidget>();
				if (widget != null)
				{
					mMapWidget = widget;
				}
			}
			
			Context formationContext  = Context.Root.Get (StringUtil.EmptyStringBuilder.Append ("objects.").Append (formationType).ToString ());
			
			if (formationContext != null)
			{
				string path	= formationContext.GetValueOrElse ("rootPath", string.Empty);
				// Strips the folder and extension from the config path, so
				// "config/formation/wedge.txt" becomes "wedge", the name the formation entries are
				// matched against.
				string formationName = path.Replace ("config/formation/", string.Empty);
				formationName = formationName.Replace (".txt", string.Empty);
				
				FleetFormationParams formationParams = null;
				if (!string.IsNullOrEmpty (formationName))
				{
					GameObject debugObject = GameObject.Find ("Debugging");
					if (debugObject != null)
					{
						Lib.Engine.Utils.FleetFormationEditor formationEditor = debugObject.GetComponent<Lib.Engine.Utils.FleetFormationEditor>();
						if (formationEditor != null && formationEditor.FleetFormationPrefab != null)
						{
							formationParams = formationEditor.FleetFormationPrefab.GetComponent<FleetFormationParams>();
						}
					}
				}
				
				FleetFormationParams.Formation formation = null;
				if (formationParams != null)
				{
					formation = formationParams.Formations.Find (delegate (FleetFormationParams.Formation a) {return a.Name == formationName;});
				}

				// Runs even when no params or matching entry were found; in that case it logs a
				// warning and still loads icons.
				ProcesFleetFormationParams (formation, formationName);
			}
		}
		
		private void ProcesFleetFormationParams(FleetFormationParams.Formation formation, string formationName)
		{
			if (formation != null)
			{
				mNumShips = formation.Positions.Length;
				mFormationPos = new Vector2[mNumShips];
				mShipIconControllers = new FormationIcon[mNumShips];
				
				// Any non-empty override array switches the whole formation to override positions.
				// These are read with the same indexes as Positions, so the array needs at least
				// as many entries.
				if (formation.OverridePositions != null && formation.OverridePositions.Length > 0)
				{
					mPosOverridden = true;
					mOverriddenFormationPos = new Vector2[mNumShips];
				}
				
				for (int i = 0; i < mNumShips; i++)
				{
					if (mPosOverridden)
					{
						mOverriddenFormationPos[i] = new Vector2(formation.OverridePositions[i].x, formation.OverridePositions[i].y);
						
						if (formation.OverridePositions[i].x < mMinX)
						{
							mMinX = formation.OverridePositions[i].x;
						}
						
						if (formation.OverridePositions[i].x > mMaxX)
						{
							mMaxX = formation.OverridePositions[i].x;
						}
						
						if (formation.OverridePositions[i].y < mMinY)
						{
							mMinY = formation.OverridePositions[i].y;
						}
						
						if (formation.OverridePositions[i].y > mMaxY)
						{
							mMaxY = formation.OverridePositions[i].y;
						}
					}
					else
					{
						mFormationPos[i] = new Vector2(formation.Positions[i].x, formation.Positions[i].y);
						
						if (formation.Positions[i].x < mMinX)
						{
							mMinX = formation.Positions[i].x;
						}
						
						if (formation.Positions[i].x > mMaxX)
						{
							mMaxX = formation.Positions[i].x;
						}
						
						if (formation.Positions[i].y < mMinY)
						{
							mMinY = formation.Positions[i].y;
						}
						
						if (formation.Positions[i].y > mMaxY)
						{
							mMaxY = formation.Positions[i].y;
						}
					}
				}
			}
			else
			{
				log.Warn ("fleet formation is null for formation type: ", formationName);
			}
			
			LoadShipIcons();
		}

		private void LoadShipIcons()
		{
			// The rest of the setup continues in OnShipIconLoaded, which receives the loaded
			// prefab.
			Singleton<DataManager>.Inst.Load ("GameAssets/UI/Prefabs/Shared/FleetFormation/FormationShipIcon.prefab", OnShipIconLoaded);
		}

		private void OnShipIconLoaded (object obj)
		{
			var resource = obj as GameObject;

			DebugUtils.Assert (obj != null, "OnShipIconLoaded: obj is null");

			// Removes every child of this object except itself, not only the icons tracked in
			// mShipIconControllers.
			DestroyShipIcons();
			
			if (mShipIconControllers == null)
			{
				mShipIconControllers = new FormationIcon[mNumShips];
			}
			
			for (int i = 0; i < mNumShips; i++)
			{
				GameObject iconPrefab = NGUITools.AddChild (gameObject, resource);
				mShipIconControllers[i] = iconPrefab.GetComponent<FormationIcon>();
				if (mShipIconControllers[i] != null)
				{
					if (mShipIconControllers[i].IconSprite != null)
					{
						mShipIconControllers[i].IconSprite.width = mIconSize;
						mShipIconControllers[i].IconSprite.height = mIconSize;
						
						// "equipped" picks the filled slot sprite, "blueprint" the blueprint
						// sprite, and any other value the disabled sprite; SetFormationState uses
						// the same mapping.
						if (mFormationIconType == "equipped")
						{
							mShipIconControllers[i].IconSprite.spriteName = "ui_icons_slot_formation";
						}
						else if (mFormationIconType == "blueprint")
						{
							mShipIconControllers[i].IconSprite.spriteName = "ui_icons_slot_formation_bp";
						}
						else
						{
							mShipIconControllers[i].IconSprite.spriteName = "ui_icons_slot_formation_disabled";
						}
					}
					
					if (mShipIconControllers[i].SlotLabel != null)
					{
						// With mShowIndex the labels number the slots from 1; otherwise they are
						// blank.
						mShipIconControllers[i].SlotLabel.text = mShowIndex ? (i + 1).ToString () : string.Empty;
						mShipIconControllers[i].SlotLabel.color = (mFormationIconType == "equipped") ? mEquippedTextColour : mUnEquippedTextColour;
					}
					
					NGUITools.AdjustDepth (iconPrefab, mMapWidget.depth);
				}
			}
			
			if (OnFormationIconsLoaded != null)
			{
				OnFormationIconsLoaded();
			}
			
			PositionShipIcons();
		}
		
		private void PositionShipIcons()
		{
			// Formation y maps to screen x and formation x to screen y, so centerX is the midpoint
			// of the y bounds and centerY the midpoint of the x bounds.
			float centerX = (mMaxY + mMinY) / 2.0f;
			float centerY = (mMaxX + mMinX) / 2.0f;
			
			float mapStepSize;
			
			if (mPosOverridden)
			{
				mapStepSize = 1.0f;
			}
			else
			{
				float[] xPos = new float[mNumShips];
				float[] yPos = new float[mNumShips];
				for (int i = 0; i < mNumShips; i++)
				{
					xPos[i] = mFormationPos[i].x;
					yPos[i] = mFormationPos[i].y;
				}
				
				mapStepSize = MinMapStepSize (xPos, yPos);
			}
				
			// Each widget dimension is divided by the cells it must hold: twice the grid steps
			// from centre to edge, plus one. For example y bounds -2..2 with step 1 give 2*2/1+1 =
			// 5 cells, so a 150-pixel-wide widget allows 30 pixels per cell.
			float centerOffsetY = mMapWidget.width / (2.0f * (mMaxY - centerX) / mapStepSize + 1.0f);
			float centerOffsetX = mMapWidget.height / (2.0f * (mMaxX - centerY) / mapStepSize + 1.0f);
				
			int sizePos = Mathf.FloorToInt (Mathf.Min (centerOffsetY, centerOffsetX));
			
			bool MapSizeReset = false;
			// Icons only ever shrink to fit. Their sprites were sized in OnShipIconLoaded, so the
			// icon widgets are resized here only when the size dropped.
			if (mIconSize > sizePos)
			{
				mIconSize = sizePos;
				MapSizeReset = true;
			}

			for (int i = 0; i < mNumShips; i++)
			{
				if (mShipIconControllers[i] != null)
				{
					if (MapSizeReset && mShipIconControllers[i].IconWidget != null)
					{
						mShipIconControllers[i].IconWidget.width  = mIconSize;
						mShipIconControllers[i].IconWidget.height = mIconSize;
					}
					
					if (mPosOverridden)
					{
						mShipIconControllers[i].gameObject.transform.localPosition = new Vector3 (mIconSize * mOverriddenFormationPos[i].y,
						                                                                                          mIconSize * mOverriddenFormationPos[i].x,
						                                                                                          0);
					}
					else
					{
						// Each position becomes its offset from the centre in grid steps, then is
						// scaled by the icon size; for example y 2, centerX 0, step 1 and icon
						// size 30 give local x 60.
						float shipPositionX   = (mFormationPos[i].y - centerX) / mapStepSize;
						float shipPositionY   = (mFormationPos[i].x - centerY) / mapStepSize;
						
						mShipIconControllers[i].transform.localPosition = new Vector3 (mIconSize * shipPositionX,
						                                                                         mIconSize * shipPositionY,
						                                                                         0);
					}
				}
			}
		}

		/// <summary>
		/// Sorts both arrays in place and returns the larger of the smallest positive gap along x
		/// and the smallest along y. For x {0,2,4} and y {0,1,3} those gaps are 2 and 1, so the
		/// step is 2. An axis with no positive gap keeps -1, so with none on either axis the result
		/// is -1.
		/// </summary>
		private float MinMapStepSize(float[] x, float[] y)
		{
			Array.Sort (x);
			Array.Sort (y);
			
			float minX = -1;
			float minY = -1;
			
			for (int i = 0; i < x.Length - 1; i++)
			{
				if (x[i + 1] - x[i] > 0)
				{
					if (minX < 0 || minX > (x[i + 1] - x[i]))
					{
						minX = (x[i + 1] - x[i]);
					}
				}
				if (y[i + 1] - y[i] > 0)
				{
					if (minY < 0 || minY > (y[i + 1] - y[i]))
					{
						minY = (y[i + 1] - y[i]);
					}
				}
			}
			
			return Mathf.Max (minX, minY);
		}
		
		private void DestroyShipIcons()
		{
			Transform[] ListOfChildren = GetComponentsInChildren<Transform>();
        	foreach (Transform child in ListOfChildren)
        	{
        	    if (child != transform)
        	    {
                    NGUITools.Destroy (child.gameObject);
        	    }
        	}
		}

		/// <summary>
		/// Also stores the state in mFormationIconType so it matches the current sprites, but only
		/// when at least one icon has a sprite.
		/// </summary>
		public void SetFormationState (string state)
		{
			if (mShipIconControllers == null)
			{
				return;
			}

			foreach (FormationIcon icon in mShipIconControllers)
			{
				if (icon == null)
				{
					continue;
				}

				if (icon.IconSprite != null)
				{
					mFormationIconType = state;
					
					if (mFormationIconType == "equipped")
					{
						icon.IconSprite.spriteName = "ui_icons_slot_formation";
					}
					else if (mFormationIconType == "blueprint")
					{
						icon.IconSprite.spriteName = "ui_icons_slot_formation_bp";
					}
					else
					{
						icon.IconSprite.spriteName = "ui_icons_slot_formation_disabled";
					}
				}
			}
		}
		
		/// <summary>
		/// Only a null array or a null entry is guarded, so index must lie between 0 and the ship
		/// count minus 1. The call also writes the 1-based slot number into the label.
		/// </summary>
		public void SetEquipped (int index, bool equipped = true)
		{
			if (mShipIconControllers == null || mShipIconControllers[index] == null)
			{
				return;
			}

			if (mShipIconControllers[index].IconSprite != null)
			{
				if (equipped)
				{
					mShipIconControllers[index].IconSprite.spriteName = "ui_icons_slot_formation";
				}
				else
				{
					mShipIconControllers[index].IconSprite.spriteName = "ui_icons_slot_formation_disabled";
				}
			}
			
			if (mShipIconControllers[index].SlotLabel != null)
			{
				mShipIconControllers[index].SlotLabel.color = equipped ? mEquippedTextColour : mUnEquippedTextColour;
				mShipIconControllers[index].SlotLabel.text = (index + 1).ToString();
			}
		}
		
		/// <summary>
		/// A flagged slot has its number cleared; passing false only hides the flag sprite and
		/// leaves the label text as it is.
		/// </summary>
		public void SetFlag (int index, bool isFlag = true, bool isAllianceFlag = false)
		{
			if (mShipIconControllers == null || mShipIconControllers[index] == null)
			{
				return;
			}
			
			if (mShipIconControllers[index].FlagSprite != null)
			{
				mShipIconControllers[index].FlagSprite.enabled = isFlag;
			}
			
			if (isFlag && mShipIconControllers[index].SlotLabel != null)
			{
				mShipIconControllers[index].SlotLabel.text = string.Empty;
			}
		}
	}
}
