/*
 * Drives the visual of a striker squadron owned by a CombatStrickerController. The visual is a
 * single fx object whose FxGang members are steered every frame. Init creates that object from the
 * "visual" entry of the "objects.<StrikerType>" context and can add a health and fuel bar. Update
 * copies the controller's position and maps its FireStatus onto gang target, simulation and action
 * types. It also hides members as health drops, fires projectiles at the attacked object, and
 * plays launch, return and land sounds once per transition. mFxId is the only handle to the fx
 * object; once DisposeGang zeroes it, Update finds nothing and returns. The launch and land sound
 * objects are captured through play callbacks and cleared through dispose callbacks, so they can
 * follow the striker.
 */
using game;
using Game.Controllers.Combat;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Combat;
using Game.Params;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using System;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Engine.Audio;

namespace Game.Visual
{
    public class Striker : Disposable
    {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(global::Game.Visual.Striker));
        /// <summary>
        /// Static: while set, every later Init swaps in a fixed fx path and turns off the fuel bar.
        /// </summary>
        public static bool Hack = false;
        private ICombatEntity mOwner;
        /// <summary>
        /// Previous controller position; Update compares it with the new one to set the facing
        /// direction.
        /// </summary>
        private Vector2 Position = Vector2.zero;
        /// <summary>
        /// Reset to 0 every frame and raised only by UpdateVisibilityFromHealth. In NONE and
        /// FIRE_ANIMATION it therefore stays 0, which sets the object's intensity to 0 and hides
        /// the bar.
        /// </summary>
        private float Visibility = 1f;
        private CombatEntityUI mHealthProgressBar;
        private CombatStrickerController mController;
        private uint mFxId;
        private SoundObject mLunchSound;
        private SoundObject mLandSound;
        /// <summary>
        /// True from the launch sound until the return sound, so each plays once per sortie.
        /// </summary>
        private bool mSoundState;
        /// <summary>
        /// Stops the land sound repeating across EVADING and LANDING frames; RETURN_FIRE_ANIMATION
        /// clears it.
        /// </summary>
        private bool mSoundReturningState;
        /// <summary>
        /// Once the parent has died, later member explosions play no sound.
        /// </summary>
        private bool mParentDeathSound;
        /// <summary>
        /// Hit audio is attached to the projectile params only once per striker.
        /// </summary>
        private bool mSetupImpactSound;
        public CombatStrickerController Controller
        {
            get
            {
                return mController;
            }
        }
        public Striker()
        {
            
        }

        /// <summary>
        /// Must run before Update. A missing visual path is logged but the fx object is still
        /// requested unless Hack replaces the path.
        /// </summary>
        public void Init(CombatStrickerController controller, ICombatEntity owner, bool showFuelBar = true)
        {
            mController = controller;
            mOwner = owner;
            Context context = Context.Root.Get("objects." + mController.StrikerType);
            string visualPath = null;
            context.TryGetValue("visual", out visualPath);
            if (string.IsNullOrEmpty(visualPath))
            {
                log.Error("Striker type has no descriptor: ", mController.StrikerType);
            }

            if (Hack)
            {
                visualPath = "fxsystem/striker/alien_drone_01";
                showFuelBar = false;
            }

            Position = controller.Position;
            // An id of 0 means no object; DisposeGang and Update both rely on that.
            mFxId = Gfx.Inst.FxManager.CreateFxObjectInternal(visualPath, controller.Position.x, controller.Position.y);

            if (showFuelBar)
            {
                mHealthProgressBar = new CombatEntityUI();
                mHealthProgressBar.Init(showFuelBar);
                if (controller.IsFriendlySide())
                {
                    mHealthProgressBar.EntityType = CombatEntityUI.CombatEntityType.Player;
                }
                else
                {
                    mHealthProgressBar.EntityType = CombatEntityUI.CombatEntityType.Enemy;
                }
            }
        }

        /// <summary>
        /// Sound references are dropped without being stopped.
        /// </summary>
        public override void Dispose()
        {
            mController = null;
            Disposable.SafeDispose(ref mHealthProgressBar);
            DisposeGang();
            mLunchSound = null;
            mLandSound = null;
            base.Dispose();
        }

        private void DisposeGang()
        {
            if (mFxId != 0)
            {
                Gfx.Inst.FxManager.DisposeFxObjectInternalId(mFxId);
                mFxId = 0u;
            }
        }

        public FxGang GetGang()
        {
            FxObject fxObjectInternalId = Gfx.Inst.FxManager.GetFxObjectInternalId(mFxId);
            if (fxObjectInternalId != null)
            {
                return fxObjectInternalId.Gang;
            }
            return null;
        }

        /// <summary>
        /// Sets the intensity of members from index to the end. A member going from alive (&gt;
        /// 0.001) to dead (&lt;= 0.001) with explode set spawns the gang's death fx at its
        /// position, plus a sound unless the parent has died. Members that are already dead do not
        /// explode again.
        /// </summary>
        public void SetGangMemberIntensityFromIndex(int index, float intensity, bool explode = true)
        {
            FxGang gang = GetGang();
            if (gang != null)
            {
                GangProjectile projectileParams = gang.GetProjectileParams();
                bool hasDeathFx = !string.IsNullOrEmpty(projectileParams.FxDeath);
                int count = gang.Count;
                for (int i = index; i < count; i++)
                {
                    FxGang.Member member = gang.GetMember(i);
                    if (explode && hasDeathFx && intensity <= 0.001f && member.Intensity > 0.001f)
                    {
                        Gfx.Inst.FxManager.CreateFxObjectInternal(projectileParams.FxDeath, member.Position.x, member.Position.y);
                        if (!mParentDeathSound)
                        {
                            triggerSound("fighterexplode", MathUtils.ToVector2(member.Position));
                        }
                    }
                    member.Intensity = intensity;
                }
            }
        }

        public int FirstDeadMemberIndex(FxGang gang)
        {
            // With 6 members: health 0.5 gives ceil(3) = 3, so members 3 to 5 die; health 0.34
            // gives ceil(2.04) = 3. At zero health, VisibleMembersOnDead members stay lit.
            int firstDeadIndex = Mathf.Clamp(Mathf.CeilToInt(Controller.Health * gang.Count), 0, gang.Count);
            if (firstDeadIndex == 0)
            {
                firstDeadIndex = gang.VisibleMembersOnDead;
            }
            return firstDeadIndex;
        }

        private void UpdateMembersOnHealthChange(FxGang gang)
        {
            int deadMembers = FirstDeadMemberIndex(gang);
            SetGangMemberIntensityFromIndex(deadMembers, 0f);
        }

        private void UpdateVisibilityFromHealth(FxGang gang)
        {
            int firstDeadIndex = FirstDeadMemberIndex(gang);
            // Visible while any leading member counts as alive, which includes zero health when
            // VisibleMembersOnDead is above 0.
            Visibility = ((firstDeadIndex <= 0) ? 0 : 1);
        }

        /// <summary>
        /// Only the first Update may snap the gang; skipFire makes the first frame with a resolved
        /// target skip firing.
        /// </summary>
        private bool firstTime = true;
        private bool skipFire = true;

        public void Update(float dt, float depth)
        {
            FxObject fxObjectInternalId = Gfx.Inst.FxManager.GetFxObjectInternalId(mFxId);
            if (fxObjectInternalId != null)
            {
                FxGang gang = fxObjectInternalId.Gang;
                Vector2 position = Position;
                Position = mController.Position;
                fxObjectInternalId.PosX = Position.x;
                fxObjectInternalId.PosY = Position.y;
                fxObjectInternalId.PosZ = depth;
                Vector2 v = Position - position;
                // With no movement, the previous direction is kept.
                if (v.sqrMagnitude > 0f)
                {
                    fxObjectInternalId.DirX = v.x;
                    fxObjectInternalId.DirY = v.y;
                }
                if (fxObjectInternalId.Gang != null)
                {
                    Visibility = 0f;
                    FxGang.TargetType targetType = FxGang.TargetType.OrbitParent2D;
                    FxGang.SimulationType simulationType = FxGang.SimulationType.Simulate;
                    FxGang.ActionType actionType = FxGang.ActionType.Follow;

                    if (firstTime) //do not fly around while opening
                    {
                        if (mController.Status == game.combat.comms.ComponentState.FireStatus.MOVING_TO_TARGET ||
                            mController.Status == game.combat.comms.ComponentState.FireStatus.RETURN_FIRE_ANIMATION)
                        {
                            // A striker that first appears already in flight places its members at
                            // the object instead of flying them in from elsewhere.
                            gang.InitPositions(new Vector3(fxObjectInternalId.PosX, fxObjectInternalId.PosY, fxObjectInternalId.PosZ));
                        }
                    }
                    firstTime = false;

                    switch (mController.Status)
                    {
                        // Idle, parked at the owner's weapon slot for this controller.
                        case game.combat.comms.ComponentState.FireStatus.NONE:
                            actionType = FxGang.ActionType.Idle;
                            string slotName = mController.SlotName();
                            Vector3 weaponSlotPosition = mOwner.GetWeaponSlotPosition(slotName);
                            fxObjectInternalId.PosX = weaponSlotPosition.x;
                            fxObjectInternalId.PosY = weaponSlotPosition.y;
                            break;
                        case game.combat.comms.ComponentState.FireStatus.FIRE_ANIMATION:
                            if (!mSoundState)
                            {
                                triggerSound("squadronlaunch", Position, new SoundInitParams.SoundObjectCallback(OnLunchSoundPlayed));
                                mSoundState = true;
                            }
                            string launchSlotName = mController.SlotName();
                            Vector3 launchSlotPosition = mOwner.GetWeaponSlotPosition(launchSlotName);
                            // Re-seeds the positions at the launch slot every frame and lights all
                            // members; no explosion fires, because the new intensity is not <=
                            // 0.001.
                            gang.InitPositions(launchSlotPosition);
                            SetGangMemberIntensityFromIndex(0, 1f);
                            break;
                        case game.combat.comms.ComponentState.FireStatus.MOVING_TO_TARGET:
                            UpdateMembersOnHealthChange(gang);
                            UpdateVisibilityFromHealth(gang);
                            break;
                        case game.combat.comms.ComponentState.FireStatus.RETURN_FIRE_ANIMATION:
                            UpdateMembersOnHealthChange(gang);
                            UpdateVisibilityFromHealth(gang);
                            mSoundReturningState = false;
                            if (mSoundState)
                            {
                                triggerSound("squadronreturn", Position, new SoundInitParams.SoundObjectCallback(OnLandSoundPlayed));
                                mSoundState = false;
                            }
                            break;
                        case game.combat.comms.ComponentState.FireStatus.EVADING:
                        case game.combat.comms.ComponentState.FireStatus.LANDING:
                            if (!mSoundReturningState)
                            {
                                triggerSound("squadronland", Position);
                                mSoundReturningState = true;
                            }
                            UpdateVisibilityFromHealth(gang);
                            // Stops at the parent and moves the object to the slot, including its
                            // depth; if the owner escaped or died, members are hidden without
                            // explosions.
                            simulationType = FxGang.SimulationType.StopAtTarget;
                            targetType = FxGang.TargetType.Parent;
                            actionType = FxGang.ActionType.Idle;
                            string landingSlotName = mController.SlotName();
                            Vector3 landingSlotPosition = mOwner.GetWeaponSlotPosition(landingSlotName);
                            if ((global::Game.Entity.Combat.Ship.sShipDebugging || Module.sModuleDebugging))
                            {
                                Gfx.Inst.GetRenderAction("Game").Debug.AddSphere(landingSlotPosition, 50, 8, Color32Utils.Pink);
                            }
                            fxObjectInternalId.PosX = landingSlotPosition.x;
                            fxObjectInternalId.PosY = landingSlotPosition.y;
                            fxObjectInternalId.PosZ = landingSlotPosition.z;
                            UpdateMembersOnHealthChange(gang);
                            if (mOwner.HasEscaped || mOwner.IsDead)
                            {
                                SetGangMemberIntensityFromIndex(0, 0f, false);
                            }
                            break;
                    }
                    // Members explode before mParentDeathSound is set, so this call still plays
                    // their sounds. The fx id is then released, but the local object and gang are
                    // still used for the rest of this frame; the next Update finds nothing.
                    if (mController.ParentDeath)
                    {
                        SetGangMemberIntensityFromIndex(0, 0f);
                        DisposeGang();
                        mParentDeathSound = true;
                        Visibility = 0f;
                    }
                    if (mHealthProgressBar != null)
                    {
                        // The bar shows only when the gang is visible and the striker is neither
                        // landing nor evading.
                        mHealthProgressBar.Visible = (Visibility > 0.5f && mController.Status != game.combat.comms.ComponentState.FireStatus.LANDING && mController.Status != game.combat.comms.ComponentState.FireStatus.EVADING);
                    }
                    if (mHealthProgressBar != null && mHealthProgressBar.Visible)
                    {
                        if (mController.Health <= 0.0 || mController.ParentDeath)
                        {
                            mHealthProgressBar.Visible = false;
                        }
                        else
                        {
                            // Placed above the gang's average centre, offset by the controller
                            // radius.
                            mHealthProgressBar.SetPos(new Vector2(gang.AverageCenter.x, gang.AverageCenter.y - mController.Radius));
                            mHealthProgressBar.UpdateHealth(mController.Health, mController.Fuel);
                        }
                    }
                    uint attackingId = mController.AttackingId;
                    if (attackingId != 0)
                    {
                        // The target is found by the id's string form, then resolved to an entity
                        // through the current GameView. Its server position is converted to iso
                        // coordinates to aim the volley.
                        CombatObjectController combatObjectController = mController.Controller.FindObj<CombatObjectController>(attackingId.ToString());
                        if (combatObjectController != null)
                        {
                            GameView gameView = RootView.Inst.CurrentView as GameView;
                            if (gameView != null)
                            {
                                ICombatEntity combatEntity = RootView.Inst.CurrentView.GetEntityFromController(combatObjectController) as ICombatEntity;
                                if (combatEntity != null)
                                {
                                    if (!skipFire)
                                    {

                                        FxObject.Flag flags = FxObject.Flag.None;
                                        // Module targets fire with no flag; any other target gets
                                        // TargetShip.
                                        if (!(combatObjectController is CombatModuleController))
                                        {
                                            flags = FxObject.Flag.TargetShip;
                                        }
                                        Vector2 serverPos = combatEntity.GetServerPos();
                                        Vector2 isoPos = gameView.Iso.serverToIsoCoords(serverPos);
                                        // A non-null result means a volley was fired; only then
                                        // are hit audio and the weapon sound set up.
                                        FxObject fxObject = gang.FireProjectiles(new Vector3(isoPos.x, isoPos.y, 0f), flags, dt);

                                        if (fxObject != null)
                                        {
                                            if (!mSetupImpactSound)
                                            {
                                                Context context = Context.Root.Get("objects." + mController.StrikerType);
                                                string audioType = context["type"] as string;
                                                string soundLookup = context["soundLookup"] as string;
                                                Gfx.Inst.FxManager.AttachHitAudioEvent(fxObject.Params, audioType, soundLookup);
                                                mSetupImpactSound = true;
                                            }
                                            TriggerWeaponSound();
                                        }
                                    }

                                    skipFire = false;
                                    actionType = FxGang.ActionType.Attack;
                                }
                            }
                            // A resolved target controller switches to ParentVariation, even if no
                            // entity was found for it.
                            targetType = FxGang.TargetType.ParentVariation;
                            gang.TargetSwitchoverSpeed = 10f;
                        }
                    }
                    else
                    {
                        gang.TargetSwitchoverSpeed = 10f;
                    }
                    fxObjectInternalId.Intensity = Visibility;
                    if (gang.CurrentTargetType != targetType)
                    {
                        gang.CurrentTargetType = targetType;
                    }
                    if (gang.CurrentSimulationType != simulationType)
                    {
                        gang.CurrentSimulationType = simulationType;
                    }
                    if (gang.CurrentActionType != actionType)
                    {
                        gang.CurrentActionType = actionType;
                    }
                    OnSoundPosChanged();
                }
                // These debug circles also draw on the frame the gang was disposed, using the
                // local object.
                if ((global::Game.Entity.Combat.Ship.sShipDebugging || Module.sModuleDebugging))
                {
                    float radius = FxManager.mIso.serverToIsoLength(1f, 0f, mController.Radius);
                    Gfx.Inst.GetRenderAction("Game").Debug.AddCircle(mController.Position.x, mController.Position.y, radius, 12, Color32Utils.Orange);
                    Gfx.Inst.GetRenderAction("Game").Debug.AddCircle(fxObjectInternalId.PosX, fxObjectInternalId.PosY, 10f, 6, Color32Utils.DarkRed);
                }
            }
        }

        /// <summary>
        /// Keeps the tracked launch and land sounds at the striker's current position.
        /// </summary>
        private void OnSoundPosChanged()
        {
            if (mLunchSound != null)
            {
                mLunchSound.OnPosChanged(Position);
            }
            if (mLandSound != null)
            {
                mLandSound.OnPosChanged(Position);
            }
        }

        /// <summary>
        /// Play callback: stops any launch sound still tracked and tracks the new one, so at most
        /// one launch sound is held.
        /// </summary>
        private void OnLunchSoundPlayed(SoundObject so = null)
        {
            if (mLunchSound != null)
            {
                mLunchSound.Stop();
            }
            mLunchSound = so;
        }

        private void OnLandSoundPlayed(SoundObject so = null)
        {
            if (mLandSound != null)
            {
                mLandSound.Stop();
            }
            mLandSound = so;
        }

        /// <summary>
        /// Played on each volley and not tracked, so it does not follow the striker.
        /// </summary>
        private void TriggerWeaponSound()
        {
            SoundInitParams soundInitParams = AudioEngine.Inst.GetSoundFromBankName("weaponfire", mController);
            if (soundInitParams != null)
            {
                soundInitParams.SetPos(Position);
                AudioEngine.Inst.Play(soundInitParams);
            }
        }

        /// <summary>
        /// Sounds are looked up by bank name for this controller; a missing sound plays nothing.
        /// Each one gets the dispose callback, so tracked references are cleared when it ends.
        /// </summary>
        private void triggerSound(string name, Vector2 pos, SoundInitParams.SoundObjectCallback call = null)
        {
            SoundInitParams soundInitParams = AudioEngine.Inst.GetSoundFromBankName(name, mController);

            if (soundInitParams != null)
            {
                soundInitParams.SetPos(pos);
                if (call != null)
                {
                    soundInitParams.OnPlay.Add(call);
                }
                soundInitParams.OnDispose.Add(OnSoundDispose);
                AudioEngine.Inst.Play(soundInitParams);
            }
        }

        /// <summary>
        /// Checks both fields, because the same callback serves the launch and land sounds.
        /// </summary>
        private void OnSoundDispose(SoundObject so = null)
        {
            if (mLandSound == so)
            {
                mLandSound = null;
            }
            if (mLunchSound == so)
            {
                mLunchSound = null;
            }
        }
    }
}
