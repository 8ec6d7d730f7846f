/*
 * Sector-map player base that chooses its marker effects and label colour from the viewer's
 * relation to the owner. Each Render first runs UpdateTag and UpdateProtection. These work out the
 * wanted effect names and swap the shown effect only when a name differs from the cached one.
 * Render then draws and colours the label through a decision tree that mirrors UpdateTag's.
 * OnStateChanged empties the cached names so the next Render rebuilds the effects for the new
 * state.
 */
using Game.Controllers.Alliance;
using Game.Controllers.Base;
using Game.Controllers.Meta.Planet;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;

namespace Game.Entity.Meta
{
    public class MetaBase : MetaObject
    {
        private static Logger log = Log.GetLoggerForClass(typeof(MetaBase));

        private static string PLAYER_SELECTION_EFFECT = "fxsystem/hud/meta_default_home_01";
        private static string ENEMY_SELECTION_EFFECT = "fxsystem/hud/meta_default_other_01";

        public const string FX_VIPICON = "fx-vipicon";


        /// <summary>
        /// Names of the effects now shown, where empty means none. Comparing against them keeps
        /// Render from recreating effects every frame.
        /// </summary>
        private string mCurrentVIPLevel = string.Empty;
        private string mCurrentVIPIconEffect = string.Empty;

        private string mCurrentTag = string.Empty;
        private string mCurrentProtection = string.Empty;

        /// <summary>
        /// The home effect is used for the local player's own base and the other effect for anyone
        /// else's. With no controller the base class decides.
        /// </summary>
        protected override string SelectedEffectUrl { get { if (this.GetMetaObjectController != null) { if (this.GetMetaObjectController.IsOwnedByLocalPlayer) return PLAYER_SELECTION_EFFECT; else return ENEMY_SELECTION_EFFECT; } else return base.SelectedEffectUrl; } }

		protected PlanetBaseController BaseController{ get { return mController as PlanetBaseController; } }

        public override void ExtractSize(GfxDisplay disp)
        {
            // Hot spot at the centre of the visual area, shifted by the area's x and y offsets.
            base.HotSpot = new UnityEngine.Vector2(mVisualParams.Area.width / 2 - mVisualParams.Area.x, mVisualParams.Area.height / 2 + mVisualParams.Area.y);
        }

        public void UpdateLeaderboardScoreContext()
        {
            var pbc = BaseController;

            // Does nothing when there is no live PlanetBaseController.
            if (pbc == null || pbc.IsDisposed)
                return;

            pbc.UpdateLeaderBoardScoreContext();
        }

        public override bool MetaObjectSelect()
        {
            this.UpdateLeaderboardScoreContext();
            return base.MetaObjectSelect();
        }

        protected override void OnStateChanged(string label)
        {
            base.OnStateChanged(label);
            // Clearing the cached names makes the next UpdateTag and UpdateProtection see a change
            // and create effects again.
            mCurrentTag = string.Empty;
            mCurrentProtection = string.Empty;
        }

        private void UpdateTag()
        {
            MetaObjectParams mop = mParams as MetaObjectParams;
            if (mop != null)
            {
                string tag = "tag_base";

                // Only a civil war that is active and not yet completed affects the tag.
                CivilWarController ciww = Singleton<RootView>.Inst.BaseControl.FindObj<CivilWarController>(delegate (CivilWarController c)
                {
                    return c.IsActive && !(c.EventCompleted);
                });

                FriendsController friendsController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<FriendsController>();

                int localPlayerSectorId = Singleton<RootView>.Inst.BaseControl.PlayerInfo.SectorId;


				// In a civil war against this base's home sector, own, allied and friendly bases
				// keep those tags. Any other base is "tag_alert" before the event starts and
				// "tag_war" after.
				if(ciww!=null && ciww.IsCivilWarEnemy(localPlayerSectorId, this.BaseController.HomeSector))
				{
					if (BaseController.IsOwnedByLocalPlayer)
					{
						tag = "tag_home";
					}
					else if(GetMetaObjectController.IsAlliedWithLocalPlayer)
					{
						tag = "tag_base";
					}
					else if(BaseController.Relation == AllianceRelationsController.Stances.FRIENDLY)
					{
						tag = "tag_friendly";
					}
					else
                    {
						if (!ciww.EventStarted)
                        {
                            tag = "tag_alert";
                        }
                        else
                        {
                            tag = "tag_war";
                        }
					}
				}
				else
				{
	                if (BaseController.IsOwnedByLocalPlayer)
	                {
	                    tag = "tag_home";
	                }
					else if (GetMetaObjectController.IsAlliedWithLocalPlayer)
					{
						tag = "tag_base";
					}
	                else
	                {
						// Outside civil war the alliance stance decides. With no listed stance, a
						// social friend counts as friendly, a foelisted player as war and anyone
						// else as a plain base.
						switch(BaseController.Relation)
						{
							case AllianceRelationsController.Stances.AT_WAR:
								tag = "tag_war";
							break;
							case AllianceRelationsController.Stances.ON_ALERT:
								tag = "tag_alert";
							break;
							case AllianceRelationsController.Stances.FRIENDLY:
								tag = "tag_friendly";
							break;
							default:
								if (Singleton<RootView>.Inst.SocialFriendsController.IsFriend(BaseController.PlayerId))
								{
									tag = "tag_friendly";
								}
								else if (friendsController.IsFoelisted(BaseController.PlayerId) == true)
								{
									tag = "tag_war";
								}
								else
								{
									tag = "tag_base";
								}
							break;
						}
	                }
				}

                // NO_SKULLS changes only the home tag, so "tag_home" becomes "tag_home_noskull".
                if (tag == "tag_home" && Singleton<Config>.Inst.NO_SKULLS)
                {
                    tag = tag + "_noskull";
                }

                // The old effect is disposed before the new one is created, and only when the tag
                // changed.
                if (mCurrentTag != tag)
                {
                    DisposeEffect(mCurrentTag, mEffects);
                    EffectsCreateForState(tag, mop.FxPlacements, mEffects);
                    mCurrentTag = tag;
                }

                // On a rank change the old VIP icon is removed. A new icon is made and the rank
                // cached only when VIP incentives are enabled and "vip_mark_display" is on;
                // otherwise the cached rank stays stale and the check runs again next frame.
                if (mCurrentVIPLevel != BaseController.PlayerVIPRankString)
                {
                    if (!string.IsNullOrEmpty(mCurrentVIPIconEffect))
                    {
                        DisposeEffect(mCurrentVIPIconEffect, mEffects);
                    }
                    if (Singleton<RootView>.Inst.BaseControl.VIPIncentives != null && Singleton<RootView>.Inst.BaseControl.VIPIncentives.VIPEnabled 
						&& Singleton<RootView>.Inst.IsFeatureEnabled("vip_mark_display"))
                    {
                        mCurrentVIPLevel = BaseController.PlayerVIPRankString;
                        // The effect name is FX_VIPICON followed by the rank, so a rank of 3 gives
                        // "fx-vipicon3".
                        mCurrentVIPIconEffect = FX_VIPICON + BaseController.PlayerVIPRank;
                        EffectsCreateForState(mCurrentVIPIconEffect, mop.FxPlacements, mEffects);
                    }
                }
            }
        }

        private void UpdateProtection()
        {
            MetaObjectParams mop = mParams as MetaObjectParams;
            if (mop != null)
            {
                string prot = string.Empty;

                // Only beginner protection names an effect; any other value switches to the empty
                // name, which removes the previous effect.
                if ((PlayerProtectedType)CurrentContext["protection"] == PlayerProtectedType.BEGINNER_PROTECTED)
                {
                    prot = "protection";
                }

                if (mCurrentProtection != prot)
                {
                    DisposeEffect(mCurrentProtection, mEffects);
                    EffectsCreateForState(prot, mop.FxPlacements, mEffects);
                    mCurrentProtection = prot;
                }
            }
        }

        public override void Render(float posX, float posY)
        {
            UpdateTag();
            UpdateProtection();

            base.Render(posX, posY);

            // Label colouring runs only when a static label visual exists.
            if (mStaticVisual != null)
            {
                CivilWarController ciww = Singleton<RootView>.Inst.BaseControl.FindObj<CivilWarController>(delegate (CivilWarController c)
                {
                    return c.IsActive && !(c.EventCompleted);
                });

                FriendsController friendsController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<FriendsController>();

                int localPlayerSectorId = Singleton<RootView>.Inst.BaseControl.PlayerInfo.SectorId;


                // This is the same tree as in UpdateTag, with each outcome mapped to a
                // BaseTextColor, so a change to one tree must be matched in the other.
                if(ciww!=null && ciww.IsCivilWarEnemy(localPlayerSectorId, this.BaseController.HomeSector))
                {
					if (BaseController.IsOwnedByLocalPlayer)
					{
						mStaticVisual.Color = mView.BaseTextColorPlayer;
					}
					else if(GetMetaObjectController.IsAlliedWithLocalPlayer)
					{
						mStaticVisual.Color = mView.BaseTextColorAllied;
					}
					else if(BaseController.Relation == AllianceRelationsController.Stances.FRIENDLY)
					{
						mStaticVisual.Color = mView.BaseTextColorFriendly;
					}
					else
					{
						if (!ciww.EventStarted)
	                    {
	                        mStaticVisual.Color = mView.BaseTextColorAlert;
	                    }
	                    else
	                    {
	                        mStaticVisual.Color = mView.BaseTextColorWar;
	                    }
					}
				}
				else
				{
	                if (BaseController.IsOwnedByLocalPlayer)
	                {
	                    mStaticVisual.Color = mView.BaseTextColorPlayer;
	                }
					else if (GetMetaObjectController.IsAlliedWithLocalPlayer)
					{
						mStaticVisual.Color = mView.BaseTextColorAllied;
					}
	                else
	                {
						switch(BaseController.Relation)
						{
							case AllianceRelationsController.Stances.AT_WAR:
								mStaticVisual.Color = mView.BaseTextColorWar;
							break;
							case AllianceRelationsController.Stances.ON_ALERT:
								mStaticVisual.Color = mView.BaseTextColorAlert;
							break;
							case AllianceRelationsController.Stances.FRIENDLY:
								mStaticVisual.Color = mView.BaseTextColorFriendly;
							break;
							default:
								if (Singleton<RootView>.Inst.SocialFriendsController.IsFriend(BaseController.PlayerId))
								{
									mStaticVisual.Color = mView.BaseTextColorFriendly;
								}
								else if (friendsController.IsFoelisted(BaseController.PlayerId) == true)
								{
									mStaticVisual.Color = mView.BaseTextColorWar;
								}
								else
								{
									mStaticVisual.Color = mView.BaseTextColor;
								}
							break;
						}
	                }
				}
            }
        }
    }
}
