/*
 * Displays one stat row: a text value, an optional category icon, a background sprite toggled by
 * StatsList, and an optional up/down change arrow. Text goes to the split component when one is
 * assigned, else to the label. For stat keys the icon is found through the dialog.statsCategories
 * context, while comparison text takes the sprite name from the caller. ItemHasStatProperty is the
 * static check StatsList uses to decide whether a row is shown at all.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common
{
	public class StatsListItem : TaldevexBehaviour
	{
		[SerializeField]
		private ContextStringSplitComponent mStatSplit;
		[SerializeField]
		private ContextLabelComponent				mStatInfo;

		[SerializeField]
		private UISprite 							mIcon;

		[SerializeField]
        private UISprite                            mSpriteChangeIcon;
        [SerializeField]
        private Color                               m_PosColour;
        [SerializeField]
        private Color                               m_NegColour;

        /// <summary>
        /// Public so StatsList can switch the row's shaded background on or off directly.
        /// </summary>
        public UISprite mStatBackground;

		[SerializeField]
		[Tooltip("Set this to ValueLabel with LabelCheckResize component if text is sized incorrectly.")]
		private LabelCheckResize m_LabelCheckResize;

		/// <summary>
		/// The change arrow starts hidden until a caller asks for it.
		/// </summary>
		private void Awake()
		{
			DisplayArrow(false);
		}

		public void SetText( string value )
		{
			if ( mStatSplit != null )
			{
				mStatSplit.SetText( value );
			}
			else if ( mStatInfo != null )
			{
				mStatInfo.SetText( value );
			}

			if ( mIcon != null )
			{
				string spriteMappingKey = value.Replace( "[/s.", string.Empty ).Replace( "]", string.Empty );
				int indexOfAt = spriteMappingKey.IndexOf( '@' );
				if( indexOfAt != -1 )
				{
					spriteMappingKey = spriteMappingKey.Substring(0, indexOfAt);
				}
				SetStatIcon(GetStatIcon(spriteMappingKey));
			}
		}

        public void SetComparisonText( string value, string spriteIconKey )
        {
            SetComparisonText(value, spriteIconKey, string.Empty);
        }

        /// <summary>
        /// lastItemReplacement only reaches the split component; the label path ignores it.
        /// </summary>
        public void SetComparisonText(string value, string spriteIconKey, string lastItemReplacement)
        {
            if ( mStatSplit != null )
            {
                mStatSplit.SetText(value, lastItemReplacement);
            }
            else if ( mStatInfo != null )
            {
                mStatInfo.SetText( value );
            }
            
            SetStatIcon(spriteIconKey);
        }
		
		/// <summary>
		/// Reads the category's icon value and prefixes ui_icons_; returns an empty string when the
		/// category has no icon.
		/// </summary>
		private static string GetStatIcon(string spriteIconKey) 
		{
			spriteIconKey = StringUtil.EmptyStringBuilder.Append("dialog.statsCategories.").Append(spriteIconKey).ToString();
			Context context = Context.Root.Get(spriteIconKey);

			string icon;
			if (context.TryGetValue("icon", out icon))
			{
				icon = StringUtil.EmptyStringBuilder.Append("ui_icons_").Append(icon).ToString();
				return icon;
			}
			
			return string.Empty;
		}

		/// <summary>
		/// statDisplayKey must be non-empty, since its first character is read. Returns false only
		/// when the category names a dataProperty that the object context neither has as a path nor
		/// returns a value for; unknown categories and categories without dataProperty count as
		/// present.
		/// </summary>
		public static bool ItemHasStatProperty( Context objectContext, string statDisplayKey )
		{
			string statKey = statDisplayKey;
			if ( statKey[0] == '[' )
			{
				statKey = statKey.Replace( "[/s.", string.Empty ).Replace( "]", string.Empty );
			}

			string dialogContextString = StringUtil.EmptyStringBuilder.Append("dialog.statsCategories.").Append(statKey).ToString();
			var context = Context.Root.Exists(dialogContextString) as Context;
			if ( context != null )
			{
				string dataProperty = context.GetValueOrElse( "dataProperty", string.Empty );
				if ( string.IsNullOrEmpty(dataProperty) == false )
				{
					if (objectContext.Exists(dataProperty) == null && objectContext[dataProperty] == null)
					{
						return false;
					}
				}
			}
			
			return true;
		}
			
		private void SetStatIcon( string spriteName )
		{
			// No icon component or an empty sprite name blanks the sprite rather than leaving the
			// previous icon.
			if (  mIcon == null || string.IsNullOrEmpty( spriteName ) )
			{
				if ( mIcon != null )
				{
					mIcon.spriteName = string.Empty;
				}
				return;
			}

			mIcon.spriteName = spriteName;
		}

        public void DisplayArrow(bool visible, int direction = 0)
        {
            if (mSpriteChangeIcon == null)
            {
                return;
            }

            // A hidden arrow is made transparent and collapsed to the right anchor edge rather
            // than deactivated.
            if(visible == false)
            {
                mSpriteChangeIcon.alpha = 0;
                mSpriteChangeIcon.leftAnchor.Set( 1.0f, 0.0f );
                return;
            }

            mSpriteChangeIcon.gameObject.SetActive(true);
            mSpriteChangeIcon.alpha = 1;
            // The left edge sits one sprite height left of the right edge, and the anchors and
            // widget are refreshed so the layout applies at once. A positive direction gives the
            // positive colour and no rotation; zero or negative gives the negative colour turned
            // 180 degrees.
            mSpriteChangeIcon.leftAnchor.Set( 1.0f, -mSpriteChangeIcon.height );
            mSpriteChangeIcon.ResetAnchors();
            mSpriteChangeIcon.MarkAsChanged();
            mSpriteChangeIcon.SetDirty();
            mSpriteChangeIcon.UpdateAnchors();

            mSpriteChangeIcon.color = direction > 0 ? m_PosColour : m_NegColour;
            float rotation = direction > 0 ? 0 : 180;

            mSpriteChangeIcon.transform.localRotation = Quaternion.Euler (new Vector3 (0, 0, rotation));
        }

        /// <summary>
        /// Both label helpers do nothing when no LabelCheckResize is assigned.
        /// </summary>
        public void ResetLabelWidth()
        {
            if (m_LabelCheckResize != null)
            {
                m_LabelCheckResize.ResetLabelWidth();
            }
        }

        public void ReprocessLabelText()
        {
            if (m_LabelCheckResize != null)
            {
                m_LabelCheckResize.RerunProcessText();
            }
        }
	}
}
