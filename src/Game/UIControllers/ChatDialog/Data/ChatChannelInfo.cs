/*
 * Parses a channel string of the form category_id into a channel type, a category and an id. Only
 * the prefixes "grp", "aln" and "map" are recognised. Anything else leaves every field at its
 * default, and IsValid is then false. That includes a string that starts with '_' or has no '_' at
 * all.
 */
using Game.Utils;

namespace Game.UIControllers.ChatDialog.Data
{
	public struct ChatChannelInfo
	{
		public ChatChannelInfo(string str)
		{
			mChannelType = ChatChannelType.None;
			mChId = null;
			mCategory = null;
			mId = null;

			int separator = str.IndexOf('_');

			if (separator > 0 && separator < str.Length)
			{
				string category = str.Substring(0, separator);

				switch (category)
				{
				case "grp":
					mChannelType = ChatChannelType.Group;
					mChId = str;
					mCategory = category;
					mId = str.Substring(separator + 1);
					break;

				case "map":
					string raw = str.Substring(separator + 1);
					int id;

					// A map id must parse as an integer of at least 100. For example, "map_150"
					// becomes Sector or Planet depending on IsSectorMap(150), while "map_42" stays
					// invalid.
					if (int.TryParse(raw, out id) && id >= 100)
					{
						mChId = str;
						mCategory = category;
						mId = str.Substring(separator + 1);

						if (MetaUtils.IsSectorMap(id))
						{
							mChannelType = ChatChannelType.Sector;
						}
						else
						{
							mChannelType = ChatChannelType.Planet;
						}
					}

					break;
				case "aln":
					mChannelType = ChatChannelType.Alliance;
					mChId = str;
					mCategory = category;
					mId = str.Substring(separator + 1);
					break;
				}
			}
		}

		public bool IsValid
		{
			get { return mChannelType != ChatChannelType.None && !string.IsNullOrEmpty(mChId) && mCategory != null; }
		}

		public ChatChannelType Channel
		{
			get { return mChannelType; }
		}

		public string ChId
		{
			get { return mChId; }
		}

		public string Category
		{
			get { return mCategory; }
		}

		public string Id
		{
			get { return mId; }
		}

		private ChatChannelType mChannelType;
		private string mChId;
		private string mCategory;
		private string mId;
	}
}
