/*
 * Draws the overhead status display for one combat entity: a dark backing bar, a health bar, an
 * optional shield bar, an optional cast bar, and a group-number icon with label and a mark icon to
 * the left of the bars. Shapes are requested from GameFactory and arrive later through the OnLoad
 * callbacks, which store them and copy the current visibility. UpdateHealth and UpdateCast do
 * nothing until the health bar and backing bar exist. Callers give the anchor point with SetPos
 * and SetHeight, and these two methods then lay the bars out around it using the current camera
 * zoom.
 */
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Process;
using Game;
using Game.Params;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Game.Entity;
using Game.Entity.Combat;

public class CombatEntityUI : Disposable {
	private static Logger log = Log.GetLoggerForClass (typeof(CombatEntityUI));

    public float OffsetX;
    /// <summary>
    /// UpdateHealth writes the shield row's y coordinate here, even when no shield bar is shown.
    /// </summary>
    public float ShieldY;
	/// <summary>
	/// Only HealthHeight and Padding are scaled by the zoom factor; HealthWidth and OffsetY are
	/// used as given.
	/// </summary>
	public float OffsetY = -30;
	public float HealthWidth = 80;
	public float HealthHeight = 5;
	public float Padding = 1;
	public float GroupSize = 35;
	public Color ShieldColor = new Color (0.51f,0.902f,1.0f);
	/// <summary>
	/// The entity colors are copied into mColor when EntityType is set, so changing them afterwards
	/// does not recolor an existing bar.
	/// </summary>
	public Color EnemyColor = new Color( 1.0f, 0.335f, 0.008f );
	public Color PlayerColor = new Color( 0.145f, 0.749f, 1.0f );
	public Color FriendColor = new Color( 0.0f, 0.741f, 0.608f );
	public Color SpawnedColor = new Color(0.59608f,0.23921f,0.61176f);

	
	GfxShape mBackgroundBar;
	GfxShape mHealthBar;
	GfxShape mShieldBar;
	GfxShape mCastBar;
	GfxShape mGroupShape;
	GfxShape mGroupSelectedShape;
	GfxShape mMarkShape;
	GfxText mGroupLabel;
    /// <summary>
    /// Only chooses which group icon UpdateHealth shows; the Visible setter hides both regardless.
    /// </summary>
    bool mSelected = false;
	Color mColor;

    public enum CombatEntityType{
        Player,
        Enemy,
        Friend,
        Spawned
    }

    private bool mShowShield = true;
	public CombatEntityType EntityType { 
		get{ return mEntityType;}
		set{ mEntityType = value;
			// Enemy is checked first and always gets EnemyColor. Any other type gets PlayerColor
			// when it is Player, or when the combat controller is spectating or is a replay
			// controller. Friend and Spawned get their own colors only after that. If the health
			// bar has not loaded yet, OnLoadHealthBar applies mColor when it arrives.
			if(mEntityType == CombatEntityType.Enemy){
				mColor = EnemyColor;
			}else if(mEntityType == CombatEntityType.Player || RootView.Inst.CombatControl.IsPlayerSpectator() || RootView.Inst.CombatControl as Game.Controllers.CombatReplayController != null){
				mColor = PlayerColor;
			}else if(mEntityType == CombatEntityType.Friend){
				mColor = FriendColor;
			}else if(mEntityType == CombatEntityType.Spawned){
				mColor = SpawnedColor;
            }
			if(mHealthBar != null){
				mHealthBar.SetColorIgnoreAlpha(mColor);
			}
		}
	}
	
	public override void Dispose ()
	{
		base.Dispose ();
		SafeDispose(ref mBackgroundBar);
		SafeDispose(ref mHealthBar);
		SafeDispose(ref mShieldBar);
		SafeDispose(ref mCastBar);
		SafeDispose(ref mGroupShape);
		SafeDispose(ref mMarkShape);
		SafeDispose(ref mGroupSelectedShape);
        SafeDispose(ref mGroupLabel);
	}

	/// <summary>
	/// Keeps the loaded flag only when the needed shapes already exist and hides everything;
	/// otherwise the bars draw after OnLoadHealthBar sets mIsLoaded. Shapes that already exist
	/// are kept rather than requested again.
	/// </summary>
	public void Init(bool showShield = true)
	{
		// Uses the new showShield argument, before mShowShield is updated: with the shield shown,
		// both bars must already exist for the UI to count as loaded.
		mIsLoaded = mHealthBar != null && (mShieldBar != null || !showShield);
		// Hiding first means shapes that arrive later start hidden, since the OnLoad callbacks
		// copy mVisible.
		Visible = false;
		mShowShield = showShield;
		if(mHealthBar == null)
		{
			GameFactory.Inst.CreateShape("unifiedHealthBar", "ui1", Call<GfxShape>.Make (OnLoadHealthBar));
		}
		if(mBackgroundBar == null){
			GameFactory.Inst.CreateShape("unifiedHealthBarBackground", "ui",  Call<GfxShape>.Make (OnLoadHealthBarBackground)); 
		}
	}

	public void OnLoadGroupShape( GfxShape shape )
	{
		if( shape != null )
		{
			mGroupShape = shape;
			mGroupShape.Visible = false;
		}
	}
	
	public void OnLoadMarkShape( GfxShape shape )
	{
		if(shape != null)
		{
			// SetMarkLevel can request a mark shape more than once, so the previously loaded one
			// is disposed before it is replaced.
			SafeDispose(ref mMarkShape);
			mMarkShape = shape;
			mMarkShape.Visible = false;
		}
	}
	
	public void OnLoadGroupSelectedShape( GfxShape shape )
	{
		if( shape != null )
		{
			mGroupSelectedShape = shape;
			mGroupSelectedShape.Visible = false;
		}
	}
	
	public void OnLoadHealthBarBackground( GfxShape shape )
	{
		if( shape != null )
		{
			mBackgroundBar = shape;
			mBackgroundBar.Visible = mVisible;
			mBackgroundBar.Color = new Color32(0,0,0,200);
		}
	}
	
	public void OnLoadHealthBar( GfxShape shape )
	{
		if( shape != null )
		{
			mHealthBar = shape;
			mHealthBar.SetColorIgnoreAlpha(mColor);
			mHealthBar.Visible = mVisible;
			
			if( mShowShield ){
				// The shield bar is a recolored clone of the health bar shape. Whether it exists
				// depends on mShowShield at the time this callback runs.
				mShieldBar = shape.Clone("ui1");
				mShieldBar.SetColorIgnoreAlpha(ShieldColor);
				mShieldBar.Visible = mVisible;
			}
			
			// Apart from Init's check on shapes that already exist, this is the only place
			// mIsLoaded becomes true.
			mIsLoaded = true;
		}
	}
	
	bool mIsLoaded;
	bool mCastBarActive;
	bool mGroupLabelLoaded = false;
	/// <summary>
	/// Half of this height is taken off mPos.y before OffsetY is added, so taller entities move the
	/// bars further down in y.
	/// </summary>
	float mHeight;
	Vector3 mPos;
	CombatEntityType mEntityType;

	
	public void SetPos(Vector2 worldPos)
	{
		mPos = worldPos;
	}

    /// <summary>
    /// Draws the cast bar one bar height plus padding below the health row, filled to cast times
    /// HealthWidth from the left edge. With the UpdateHealth example its y would be 150 - (5 + 1) =
    /// 144. It does nothing while the cast shape is still loading.
    /// </summary>
    public void UpdateCast(float cast)
    {
        if (mVisible && mIsLoaded && mBackgroundBar != null)
        {
            ScrollCamera scrollCam =  RootView.Inst.CurrentView.ScrollCamera;
            // Mathf.Lerp clamps its factor, so zoom 0 gives 1 and zoom 1 or more gives 0.75,
            // before CurrentZoomSizeMultiplier is applied.
            float mult = Mathf.Lerp(1f, 0.75f, scrollCam.GetZoom()) * scrollCam.CurrentZoomSizeMultiplier;
            float padding = this.Padding * mult;
            float width = HealthWidth;
            float height = HealthHeight * mult;
            Vector3 pos = mPos;
            pos.y -= mHeight / 2;
            pos.y += OffsetY - (height + padding);
            pos.x -= width / 2;

            float left = pos.x;
            float top = pos.y;
            float right = left + width;
            right = left + width * cast;
            if (mCastBar != null)
            {
                mCastBar.SetWidth(height);
                mCastBar.SetLine(left, top, right, top);
            }
        }
    }

	public void UpdateHealth(float health, float shield)
	{
		// A health of zero or less hides every part, which also makes the layout below skip.
		if(health <= 0){
			Visible = false;
		}
		// Example with mult 1 and the default fields: mPos (100, 200) and mHeight 40 give top =
		// 200 - 20 - 30 = 150 and left = 100 - 40 = 60. The bar runs from x 60 to 140, and a
		// health of 0.5 ends it at x 100.
		if(mVisible && mIsLoaded && mBackgroundBar != null)
		{
            ScrollCamera scrollCam =  RootView.Inst.CurrentView.ScrollCamera;
            float mult = Mathf.Lerp(1f, 0.75f, scrollCam.GetZoom()) * scrollCam.CurrentZoomSizeMultiplier;
			float padding = this.Padding * mult;

			float mypad = this.Padding * mult;
			float width = HealthWidth;
			float height = HealthHeight * mult;
			Vector3 pos = mPos;
			pos.y -= mHeight / 2;
			pos.y += OffsetY;

			
			pos.x -= width / 2;
			
			float left = pos.x;
			float top = pos.y;
			float right = left + width;

			// The backing bar covers the health row plus padding on both sides and, with a shield,
			// one more row: 5 + 2 + 6 = 13 with the defaults.
			float bgHeight = height + padding * 2;
			if(mShowShield){
				bgHeight += height + padding;
			}
			mBackgroundBar.SetWidth(bgHeight);
			
			// In the example this is 150 - 3.5 + 6.5 = 153, so the 13-unit backing spans about
			// 146.5 to 159.5 and encloses the health row at 150 and the shield row at 156.
			float middle = top - padding * 3.5f + bgHeight/2;
			float bgleft = left - mypad;								
			mBackgroundBar.SetLine(bgleft, middle, right + mypad, middle);
			
			right = left + width * health;
			mHealthBar.SetWidth(height);
			mHealthBar.SetLine(left, top, right, top);
			
			right = left + width * shield;
			top = ShieldY = top + (height + padding);
			
			if( mShowShield ){
				mShieldBar.SetWidth(height);
				mShieldBar.SetLine(left, top, right, top);
			}

			// The icon size grows with view zoom: GroupSize 35 at zoom 0.5 gives 52.5. The icons
			// sit directly left of the backing bar.
			float gsize = GroupSize * (1 + RootView.Inst.CurrentView.Zoom);
			float gpad = gsize/2;
			middle = middle + gpad - bgHeight/2; 
			float gleft = bgleft - gsize; 
			if(mMarkShape != null){
				mMarkShape.Visible = true;
				mMarkShape.SetWidth(gsize);
				mMarkShape.SetLine(gleft, middle, gleft + gsize, middle);
				if(RootView.Inst.CurrentView.Zoom < 0.5){
					// Alpha is 255 × (1 - 2 × zoom): zoom 0 gives 255, zoom 0.25 gives 127 after
					// the byte cast, and from 0.5 up the mark is fully transparent.
					mMarkShape.SetAlpha((byte)(255 - (1 - (1 - RootView.Inst.CurrentView.Zoom*2))*255));
				}else{
					mMarkShape.SetAlpha(0);
				}
			}

			// The group icons are laid out only when both icon shapes and the label exist.
			if(mGroupShape != null && mGroupSelectedShape != null && mGroupLabel != null){
							  mGroupShape.Visible = !mSelected;
							  mGroupSelectedShape.Visible = mSelected;
							  mGroupShape.SetWidth(gsize);
							  mGroupShape.SetLine(gleft, middle, gleft + gsize, middle);
							  mGroupSelectedShape.SetWidth(gsize);
							  mGroupSelectedShape.SetLine(gleft, middle, gleft + gsize, middle);

							  middle = middle - gpad;
							  mGroupLabel.Alignment = GfxText.TextOptions.AlignCenter  | GfxText.TextOptions.AlignCenterVertical;
							  mGroupLabel.SetPosition(gleft,middle);
							  mGroupLabel.SetSize(gsize, gsize);

			}

		}
	}
	
	/// <summary>
	/// Copies the view's text multiplier on every call so the group label keeps a constant
	/// on-screen size.
	/// </summary>
	public void OnRender()
	{
		if(mVisible && mIsLoaded && mGroupLabel != null){
			mGroupLabel.Scale = RootView.Inst.CurrentView.ConstantScreenSizeTextMultiplier;
		}
	}
	
	public void SetHeight(float height)
	{
		mHeight = height;
	}

    /// <summary>
    /// Only records the flag; the icons change at the next UpdateHealth.
    /// </summary>
    public void ShowSelectionRectangle(bool value)
    {
        if (mSelected != value)
        {
            mSelected = value;
        }
    }
	
	private bool mVisible;
	public bool Visible{
		get{ return mVisible;}
		set{
			mVisible = value;
			if(mBackgroundBar != null){
				mBackgroundBar.Visible = mVisible;
			}
			if(mHealthBar != null){
				mHealthBar.Visible = mVisible;
			}
			if(mShieldBar != null){
				mShieldBar.Visible = mVisible;
			}
			// The icons are hidden whatever the value, and UpdateHealth shows them again when it
			// lays them out. The cast bar is not touched here.
			if(mGroupShape != null){
				mGroupShape.Visible = false;
			}
			
			if(mMarkShape != null){
				mMarkShape.Visible = false;
			}
			
			if(mGroupSelectedShape != null){
				mGroupSelectedShape.Visible = false;
			}
			
			if(mGroupLabel != null){
				mGroupLabel.Visible = mVisible;
			}
		}
	}
	
	/// <summary>
	/// Mark icons are requested only for enemies, or for every entity while spectating or
	/// replaying; a negative level requests nothing. Level 3 without an upgrade loads
	/// shipcombatui/shipmark_3_max.
	/// </summary>
	public void SetMarkLevel(int level, bool hasUpgrade)
	{
		if(EntityType == CombatEntityType.Enemy || RootView.Inst.CombatControl.IsPlayerSpectator() || RootView.Inst.CombatControl as Game.Controllers.CombatReplayController != null){ 
				if(level >= 0){
					string shipMarkImage = "shipcombatui/shipmark_"+level.ToStringCached();
					if(!hasUpgrade){
						shipMarkImage = shipMarkImage + "_max";
					}
					GameFactory.Inst.CreateShape(shipMarkImage, "ui2",  Call<GfxShape>.Make (OnLoadMarkShape));
				}

		}
	}
	
	public void SetGroupNumber(int groupNum)
	{
		// The icons and label are created at most once, and not at all in a replay or while the
		// tutorial is active. The flag is set even if CreateText returned null, so creation is not
		// retried.
		if(!mGroupLabelLoaded && RootView.Inst.CombatControl as Game.Controllers.CombatReplayController == null && RootView.Inst.TutorialState != RootView.TutorialStateType.Active){
			GameFactory.Inst.CreateShape("shipcombatui/shipgroup_normal_unity", "ui2",  Call<GfxShape>.Make (OnLoadGroupShape));
			GameFactory.Inst.CreateShape("shipcombatui/shipgroup_selected_unity", "ui2",  Call<GfxShape>.Make (OnLoadGroupSelectedShape));
			
			mGroupLabel = Gfx.Inst.CreateText(15, "ui1"); // magic number font size for small text on the icon
			if(mGroupLabel != null){
				mGroupLabel.Color = Color.white;
				mGroupLabel.SetText(""); // need to seed the label with some text, so the set text() works after we call createtext()
			}
			
			mGroupLabelLoaded = true;
		}

		// A group number of zero or less leaves the label's previous text in place.
		if(mGroupLabel != null && groupNum > 0){
			mGroupLabel.SetText(groupNum.ToStringCached());
		}
	}


	public void SetSelectionRectColor(Color col)
	{	
    }


	public void ActivateCastBar(bool activate = true)
	{
		// Stored before the request, so OnLoadCastBar applies the latest state if the bar is
		// deactivated while its shape is still loading.
		mCastBarActive = activate;
		if(activate)
		{
			if(mCastBar == null)
			{
				GameFactory.Inst.CreateShape("unifiedHealthBar", "ui1", Call<GfxShape>.Make(OnLoadCastBar));
			}
			else
			{
				mCastBar.Visible = true;
			}
		}
		else
		{
			if(mCastBar != null)
			{
				mCastBar.Visible = false;
			}
		}
	}
		
	public void OnLoadCastBar(GfxShape shape)
	{
		if(shape != null)
		{
			mCastBar = shape;
			mCastBar.SetColorIgnoreAlpha(Color.white);
			mCastBar.Visible = mCastBarActive;
		}
	}
}
