/*
 * Holds an on/off state with a label and key, shows m_ToggleGameObject only while on, and reports
 * changes to the callback given in Init.
 */
using Lib.Core.Components;
using UnityEngine;
using Lib.Core.Process;
using Game.Controllers;
using Game.UIControllers.Common;

namespace Game.UIControllers.Common
{
	public class ToggleSwitch : TaldevexBehaviour
	{
		[SerializeField] private UILabel m_Label = null;
		[SerializeField] private GameObject m_ToggleGameObject = null;
		
		private Call<ToggleSwitch> mClickCallback = null;
		
		private bool mState;
		private string mKey;
		
		public bool State
		{
			get{ return this.mState;}
		}
		public string Key
		{
			get{return this.mKey;}
		}
		
		public virtual void Init(string labelText, string key, Call<ToggleSwitch> callback)
		{
			if(m_Label != null)
			{
				m_Label.text = labelText;
			}
			this.mKey = key;
			this.mClickCallback = callback;
		}
		
		/// <summary>
		/// Invokes the callback on every call, including calls that leave the state unchanged and
		/// calls not made from a click.
		/// </summary>
		public void Set(bool on)
		{
			
			this.mState = on;
			if(m_ToggleGameObject!=null)
			{
				m_ToggleGameObject.SetActive(mState);
			}
			if(this.mClickCallback!=null)
			{
				this.mClickCallback.Process(this);
			}
		}

		
		public void OnButtonClick()
		{
			Set(!this.mState);
		}
	}
}
