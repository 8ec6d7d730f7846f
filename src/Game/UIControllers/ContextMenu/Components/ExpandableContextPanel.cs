/*
 * Holds a vertical stack of context-menu panels and animates it open and closed with a height
 * tween followed by an alpha fade. Panels are added, marked dirty and removed through the methods
 * here; each change restacks them and retargets the height tween. Opening runs the height tween
 * forward, and its finish shows the panels and fades them in; closing fades out first, and that
 * finish hides the panels and runs the height tween back. mIsOpen records the requested state, not
 * the animation's progress.
 */
namespace Game.UIControllers.ContextMenu.Components
{
	using UnityEngine;
	using System.Collections.Generic;
	using Lib.Core.Utils;

	public class ExpandableContextPanel : Lib.Core.Components.TaldevexBehaviour
	{
		public List<ContextMenuPanel> VisibleChildren = new List<ContextMenuPanel>();
		/// <summary>
		/// Kept equal to VisibleChildren.Count by every add and remove path.
		/// </summary>
		private int numVisibleChildren = 0;
		private TweenHeight mHeightTween;
		private TweenAlpha mAlphaTween;
		private UIWidget mWidget;
		/// <summary>
		/// mLoaded turns on after the first OnPanelsLoaded and only gates the toggle sounds.
		/// </summary>
		private bool mIsOpen = false, mLoaded = false;

		public bool IsOpen
		{
			get { return this.mIsOpen; }
		}
		
		public int CurrentHeight { get { return this.mWidget.height; } }
	
		[SerializeField]
		Vector3 m_DefaultItemPosition = new Vector3(-154, 2, 0);

		void Awake()
		{
			mAlphaTween = GetComponent<TweenAlpha>();
			mAlphaTween.onFinished.Add(new EventDelegate(OnFadeFinished));

			mHeightTween = GetComponent<TweenHeight>();
			mHeightTween.onFinished.Add(new EventDelegate(OnHeightTweenFinished));
			
			mWidget = GetComponent<UIWidget>();
			mIsOpen = false;
		}
		
		public bool IsPanelVisible(ContextMenuPanel p) { return VisibleChildren.Contains(p); }

		public void AddPanel(ContextMenuPanel p)
		{
			// Adding clears the dirty flag even for a panel already present, so a refresh that
			// marks all panels dirty keeps those re-added before CleanPanels.
			p.IsDirty = false;
			if (VisibleChildren.Contains(p))
				return;
			if (p.OnAddPanel())
			{
				VisibleChildren.Add(p);
				numVisibleChildren++;
				Reposition();
			}
		}

		public void RemovePanel(ContextMenuPanel p)
		{
			if (VisibleChildren.Contains(p))
			{
				VisibleChildren.Remove(p);
				numVisibleChildren--;
				p.Clear();
				Reposition();
			}
		}
		
		public void RemoveAllPanels()
		{
			while (VisibleChildren.Count > 0)
			{
				VisibleChildren[0].Clear();
				numVisibleChildren--;
				VisibleChildren.RemoveAt(0);
			}
			Reposition();
		}
		
		public void MarkPanelsAsDirty()
		{
			foreach (var panel in VisibleChildren)
			{
				panel.IsDirty = true;
			}
		}
		
		public void CleanPanels()
		{
			List<ContextMenuPanel> toBeRemoved = new List<ContextMenuPanel>();
			// Dirty panels are gathered first because RemovePanel changes VisibleChildren, which
			// would break the enumeration.
			foreach (var panel in VisibleChildren)
			{
				if (panel.IsDirty)
				{
					toBeRemoved.Add(panel);
				}
			}
			while (toBeRemoved.Count > 0)
			{
				RemovePanel(toBeRemoved[0]);
				toBeRemoved.RemoveAt(0);
			}
		}

		public void OnPanelsLoaded(bool forceOpen, bool userOpenPreference)
		{
			// While open the panel stays open only if it has children and a reason to be open;
			// while closed it opens only when asked or preferred.
			if(this.mIsOpen)
			{
				if(numVisibleChildren <= 0)
				{
					Hide();
				}
				else if(userOpenPreference || forceOpen)
				{
					this.Reposition();
					Display();
				}
				else
				{
					Hide();
				}
			}
			else if(forceOpen || userOpenPreference)
			{
				this.Reposition();
				Display();
			}
			
			mLoaded = true;
		}
		
		public void ClearVisibleObjects()
		{
			for (int i = 0; i < numVisibleChildren; i++)
			{
				this.VisibleChildren[i].Clear();
			}
			this.VisibleChildren.Clear();
			this.numVisibleChildren = 0;
		}
		
		private bool Reposition()
		{
			var height = AlignPanels();
			// Only a changed target height restarts from somewhere: the current height when open,
			// or zero when closed so the next open grows from nothing.
			if (mHeightTween.to != height)
			{
				this.mHeightTween.to = height;
				if (mIsOpen)
				{
					this.mHeightTween.SetStartToCurrentValue();
				}
				else
				{
					this.mHeightTween.from = 0;
				}
				return true;
			}
			return false;
		}

		private int AlignPanels()
		{
			// Align the sub panels so that they don't overlap
			Vector3 topPos = m_DefaultItemPosition;

			// Stacks from the last panel upward: the last sits at m_DefaultItemPosition, each
			// earlier one above it by the panel below's height. With a start y of 2 and heights 75
			// then 30, the last panel sits at 2, the first at 32, and 107 is returned.
			for (int i = numVisibleChildren - 1; i >= 0; i--)
			{
				this.VisibleChildren[i].transform.localPosition = topPos;
				topPos.y += this.VisibleChildren[i].GetHeight();
			}

			return (int)Mathf.Abs(topPos.y);
		}

		private void ShowAllPanels(bool show)
		{
			for (int i = 0; i < numVisibleChildren; i++)
			{
				NGUITools.SetActive(this.VisibleChildren[i].gameObject, show);
				NGUITools.SetActiveChildren(this.VisibleChildren[i].gameObject, show);
				this.VisibleChildren[i].OnPanelVisible(show);
			}
		}

		private void Display()
		{
			if (mIsOpen)
			{
				// A running height tween is left alone; if the height already matches, panels are
				// shown at once since no tween finish will do it.
				if (!this.mHeightTween.enabled)
				{
					this.mHeightTween.from = this.CurrentHeight;
					if ( this.mHeightTween.from != this.mHeightTween.to )
					{
						this.mHeightTween.ResetToBeginning();
						this.mHeightTween.PlayForward();
					}
					else
					{
						ShowAllPanels(true);
					}
				}
			}
			else
			{
				this.mHeightTween.PlayForward();
			}
			
			this.mIsOpen = true;
		}
		
		private void Hide()
		{
			// Zeroing from makes the reverse height tween shrink fully to nothing once the
			// fade-out completes.
			this.mHeightTween.from = 0;
			this.mIsOpen = false;
			FadeOut();
		}

		public void Toggle()
		{
			if (mIsOpen)
			{
				if (mLoaded)
					Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uislideinfoin", null));
				Hide();
			}
			else
			{
				if (mLoaded)
					Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uislideinfoout", null));
				Display();
			}
		}

		void OnHeightTweenFinished()
		{
			// A reverse finish means the panel has collapsed closed.
			if (this.mHeightTween.direction == AnimationOrTween.Direction.Forward)
			{
				ShowAllPanels(true);
				FadeIn();
			}
			else
			{
				this.mHeightTween.from = 0;
			}
		}

		void FadeIn()
		{
			if (this.mAlphaTween)
			{
				// The alpha tween runs forward to fade out, so fading in plays it in reverse.
				this.mAlphaTween.PlayReverse();
			}
		}
		
		void FadeOut()
		{
			if (this.mAlphaTween)
			{
				this.mAlphaTween.PlayForward();
			}
		}

		public void OnFadeFinished()
		{
			// Only a completed fade-out leads on to hiding panels and collapsing the height.
			if (this.mAlphaTween.direction == AnimationOrTween.Direction.Forward)
			{
				ShowAllPanels(false);
				this.mHeightTween.PlayReverse();
			}
		}

	}
}
