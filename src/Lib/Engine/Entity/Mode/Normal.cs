/*
 * Default input mode. The constructor sets the hover state and, for touch input, a pixel-based
 * ship pick radius, and Init registers the mode with the Scheduler and with InputManager for
 * pointer and keyboard. Each update counts down the hover delay and hit-tests the current pointer
 * position; when the hit changes, SwitchFocus sends OnLeave and OnEnter only along the parts of
 * the two parent chains that differ. OnDown picks the target that later input actions go to, and
 * on tablets falls back to the nearest meta object or ship when the hit lands on the root.
 * OnInputChanged passes an action through a fixed order of handlers and stops at the first one
 * that takes it.
 */
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Event;
using Lib.Engine.Entity.Script;
using Lib.Engine.Params;
using Lib.Engine.UIManagement;
using Lib.Engine.Graphics;
using Game;
using Game.Entity;
using Game.Entity.Combat;
using Game.Entity.Meta;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Lib.Engine.Entity.Mode
{
    class Normal : Mode
    {
        static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(Normal));

        /// <summary>
        /// Countdown in seconds. It starts at 0, so the first update with dt 0.016 takes it to
        /// -0.016, sets hover active and calls OnDelay once. While it is negative the countdown is
        /// skipped.
        /// </summary>
        private float mHoverDelay;
        private Vector2 mHoverPos;
        private bool mHoverActive;
        private InputEvent mLastMoveEvent;
        /// <summary>
        /// Radius passed to FindAllInArea when picking ships; 50 unless touch input replaces it.
        /// </summary>
        private float mShipHitDistInches = 50f;

        public Normal()
        {
            mHoverDelay = 0;
            mHoverPos.Set(0, 0);
            mHoverActive = false;

            // only when its touch control
            if (InputManager.Inst.IsTouchInput) 
            {
                // Screen.dpi is pixels per inch, so this is 0.6 inch in pixels; at 320 dpi it is
                // 192.
                mShipHitDistInches = Screen.dpi * 0.6f;
            }
        }

        public bool HoverActive
        {
            get { return mHoverActive; }
        }

        public override void Init()
        {
            // Called from EntityManager.Init on each new mode.
            Scheduler.Inst.Register(this);
            InputManager.Inst.Register(this);
            InputManager.Inst.RegisterKeyboard(this);
        }
        
        public override bool OnUpdate(float dt)
        {

            if (mHoverDelay >= 0)
            {
                mHoverDelay -= dt;
                if (mHoverDelay < 0)
                {
                    mHoverActive = true;
                    OnDelay();
                }
            }
            // Hit-testing every frame, not only on movement, lets focus follow entities that move
            // under a still pointer.
            FindEntity(InputManager.Inst.AbsoluteCurrentPosition.x, InputManager.Inst.AbsoluteCurrentPosition.y);
            
            return false;
        }

        public override bool OnDelay()
        {
            return true;
        }

        public override bool OnEnter()
        {
            return false;
        }

        public override bool OnLeave()
        {
            return false;
        }

        public override bool OnResize()
        {
            // Resize is handled by the whole entity tree, starting at the root.
            return EntityManager.Inst.EntityRoot.OnResize();
        }

        public override string GetDebugInfo()
        {
            // The builder is static and shared with every Mode, so its length is reset before
            // reuse.
            sb.Length = 0;
            sb.Append("Mouse: ");
            sb.Append(InputManager.Inst.AbsoluteCurrentPosition.x);
            sb.Append(",");
            sb.Append(InputManager.Inst.AbsoluteCurrentPosition.y);

            if (mInputCurrentTarget != null)
            {
                sb.Append("  Entity: ");
                sb.Append(mInputCurrentTarget.Id);
                sb.Append("  Rect: ");
                Rect area = mInputCurrentTarget.AbsArea;
                sb.Append(area.x);
                sb.Append(",");
                sb.Append(area.y);
                sb.Append(",");
                sb.Append(area.width);
                sb.Append(",");
                sb.Append(area.height);
                sb.Append("  Pos: ");
                Vector2 pos = mInputCurrentTarget.Pos;
                sb.Append(pos.x);
                sb.Append(",");
                sb.Append(pos.y);
                sb.Append("  Depth: ");
                sb.Append(mInputCurrentTarget.Depth);
            }
            return sb.ToString();
        }

        public override bool OnKeyDown(KeyboardEvent e)
        {
            return false;
        }

        public override bool OnKeyUp(KeyboardEvent e)
        {
            return false;
        }

        protected bool FindEntity(float x, float y)
        {
            Entity target = EntityManager.Inst.EntityRoot.FindAt(x, y);
            if (target != mInputCurrentTarget)
            {
                SwitchFocus(target);
                // This checks the new target, which SwitchFocus has just set.
                if (mInputCurrentTarget.IsToolTip)
                {
                    HoverReset();
                }
                // Any change of focus clears the hover flag.
                mHoverActive = false;
                return true;
            }
            return false;
        }

        protected void SwitchFocus(Entity next)
        {
            // Each chain runs from the entity up through its parents and is reversed to start at
            // the root. The common prefix is removed so shared ancestors get no callbacks. For
            // example, going from A (under L) to B (under M under L) gives leaving [A] and
            // entering [M, B].
            List<Entity> leaving = (mInputCurrentTarget != null) ? mInputCurrentTarget.GetSelfAndParents() : new List<Entity>();
            List<Entity> entering = next.GetSelfAndParents();
            leaving.Reverse();
            entering.Reverse();

            while (leaving.Count > 0 && entering.Count > 0)
            {
                if (leaving[0] == entering[0])
                {
                    leaving.RemoveAt(0);
                    entering.RemoveAt(0);
                }
                else
                {
                    break;
                }
            }

            while (leaving.Count > 0)
            {
                // Leaving entities are told in root-first order and only if HasEvents is set,
                // unlike OnEnter, which is always called.
                if (leaving[0].HasEvents)
                {
                    leaving[0].OnLeave();
                }
                leaving.RemoveAt(0);
            }

            // The target is set between the two passes, so OnEnter handlers already see the new
            // target.
            mInputCurrentTarget = next;

            // The second reverse makes entering run deepest first: in the example above, B, then
            // M.
            entering.Reverse();
            while (entering.Count > 0)
            {
                entering[0].OnEnter();
                entering.RemoveAt(0);
            }
        }

	    public override Entity GetClosestEntityToScreenPoint(Vector2 screenPos, Type type)
	    {
		    // With no current view the position stays at zero.
		    Vector2 pos = Vector2.zero;
		    if(RootView.Inst.CurrentView != null)
		    {
				    RootView.Inst.CurrentView.ScreenToGamePos
					    (screenPos.x, screenPos.y, RootView.Inst.CurrentView.ScrollCamera.GetComponent<Camera>(), out pos.x, out pos.y);
		    }

            // Uses the meta hit radius and the REGION setting. One result is returned as it is,
            // several go to the nearest by Pos, and none gives null.
            List<Entity> ret = EntityManager.Inst.EntityRoot.FindAllInArea(pos, InputManager.Inst.MetaHitDistInches, type, (int)HitDetectionSetting.REGION);
		    if (ret.Count == 1)
		    {
			    return ret[0];
		    }
		    else if (ret.Count > 1)
		    {
			    //sort by distance
			    int min = 0;
			    // Only a distance below 9999 replaces the pick, so the first result stays chosen
			    // otherwise; on equal distances the earlier index wins.
			    float minDist = 9999.0f;
			    for (int i = 0; i < ret.Count; ++i)
			    {
				    float dist = Vector2.Distance(ret[i].Pos, pos);
				    if (dist < minDist)
				    {
					    minDist = dist;
					    min = i;
				    }
			    }

			    return ret[min];
		    }
		    return null;
	    }

        private Ship GetClosestShipToScreenPoint(Vector2 screenPos)
        {
            Vector2 pos = Vector2.zero;
            if(RootView.Inst.CurrentView != null)
            {
                RootView.Inst.CurrentView.ScreenToGamePos(screenPos.x, screenPos.y, RootView.Inst.CurrentView.ScrollCamera.GetComponent<Camera>(), out pos.x, out pos.y);
            }

            // Same search as GetClosestEntityToScreenPoint, but with the ship radius, the SHIPS
            // setting and a cast to Ship.
            List<Entity> ret = EntityManager.Inst.EntityRoot.FindAllInArea(pos, mShipHitDistInches, typeof(Ship), (int)HitDetectionSetting.SHIPS);
            if (ret.Count == 1)
            {
                return (Ship)ret[0];
            }
            else if (ret.Count > 1)
            {
                //sort by distance
                int min = 0;
                float minDist = 9999.0f;
                for (int i = 0; i < ret.Count; ++i)
                {
                    float dist = Vector2.Distance(ret[i].Pos, pos);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        min = i;
                    }
                }

                return (Ship)ret[min];
            }
            return null;
        }

        protected void HoverReset()
        {
        }

        public override void OnDown()
        {
            FindInputTarget();
        }

        private void FindInputTarget()
        {
            // On tablets in a meta view, a hit on the root falls back to the nearest MetaObject;
            // every other case uses the plain hit at the down position.
            if( Gfx.Inst.QualitySettings.IsAnyTabletPlatform() )
            {
                if( RootView.Inst.CurrentView as MetaView != null )
                {
                    mInputDownTarget = EntityManager.Inst.EntityRoot.FindAt(
                        InputManager.Inst.AbsoluteDownPosition.x, InputManager.Inst.AbsoluteDownPosition.y);

                    if( mInputDownTarget as Root != null )
                    {
				        Entity closest = GetClosestEntityToScreenPoint(InputManager.Inst.AbsoluteDownPosition, typeof(Game.Entity.Meta.MetaObject));
				        if(closest != null)
				        {
					        mInputDownTarget = closest;
				        }
                    }

                }
                else
                {
                    mInputDownTarget = EntityManager.Inst.EntityRoot.FindAt(
                        InputManager.Inst.AbsoluteDownPosition.x, InputManager.Inst.AbsoluteDownPosition.y);
                }
            }
            else
            {
                mInputDownTarget = EntityManager.Inst.EntityRoot.FindAt(
                    InputManager.Inst.AbsoluteDownPosition.x, InputManager.Inst.AbsoluteDownPosition.y);
            }

            // A hit that is still the root becomes no target. Only on a tablet in a combat view is
            // the nearest ship used instead.
            if( mInputDownTarget as Root != null )
            {
                mInputDownTarget = null;

                if( Gfx.Inst.QualitySettings.IsAnyTabletPlatform()
                    && RootView.Inst.CurrentView as CombatView != null )
                {
                    Ship closestShip = GetClosestShipToScreenPoint(InputManager.Inst.AbsoluteDownPosition);
                    if( closestShip != null )
                    {
                        mInputDownTarget = closestShip;
                    }
                }
            }
        }

        public override void OnMove()
        {
            // Movement is forwarded only while the current view is a MetaView.
            if( RootView.Inst.CurrentView as MetaView != null )
            {
                ((MetaView)RootView.Inst.CurrentView).OnMove();
            }
        }

        public override void OnUp()
        {
        }

        private bool IsMultiObjectSelect( int action )
        {
            return action == (int)InputManager.GameInputAction.MultiObjectSelect;
        }

        private bool IsGoBackCommand( int action )
        {
            return action == (int)InputManager.GameInputAction.GoBack;
        }

        private bool IsQuitGameCommand(int action)
        {
            return action == (int)InputManager.GameInputAction.QuitGame;
        }

        public override bool OnInputChanged(int action)
        {
            // Returning false reports the action as not handled.
            if ( Game.Game.Inst.InMaintenance() )
            {
                //System is doing maintenance, block input
                return false;
            }
            if ( RootView.Inst.CurrentView != null
                && RootView.Inst.CurrentView as MetaView != null )
            {
                MetaView v = RootView.Inst.CurrentView as MetaView;
                if( IsMultiObjectSelect(action) == true )
                {
                    // The result is returned even when false, so multi-select in a meta view never
                    // reaches the later handlers.
                    return v.MultiObjectSelect();
                }
            }

            //handled default actions
            if (InputManager.Inst.LockedEvent != this && mInputDownTarget != null
                && action != (int)InputManager.GameInputAction.Zoom
                && mInputDownTarget.OnInputChanged(action))
            {
                return true;
            }
            // Next comes the UI manager, then the back button for an error message, then the
            // current view.
            if (UIManager.Inst.ProcessInput(action))
            {
                return true;
            }

            if (IsGoBackCommand(action)
                && UserFacingErrorMessage.Inst.OnBackButtonPress())
            {
                return true;
            }

            CommonView currView = RootView.Inst.CurrentView;
            if (currView != null)
            {
                if (currView.OnSystemAction(action))
                {
                    return true;
                }
                // Views with IgnoreEmptySpaceClick set never receive empty-space actions.
                if (!currView.IgnoreEmptySpaceClick && currView.OnEmptySpaceAction(action))
                {
                    return true;
                }
            }
            else
            {
                // With no view, a back command closes the visible fullscreen dialog and always
                // counts as handled.
                if (IsGoBackCommand(action))
                {
                    UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
                    return true;
                }
            }

            // The base mode returns false, so anything reaching here is not handled.
            return base.OnInputChanged(action);
        }

        public override bool OnLockRemoved()
        {
            if (RootView.Inst.CurrentView != null)
            {
                RootView.Inst.CurrentView.OnLockRemoved();
            }

            // Always reports the lock removal as handled, after telling the current view if there
            // is one.
            return true;
        }
    }
}
