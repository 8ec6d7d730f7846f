/*
 * Asset holding inspector-edited string pairs and exposing them as a dictionary. Unity calls
 * OnAfterDeserialize when the asset is deserialized, and that rebuilds the dictionary from the
 * serialized array.
 */
using UnityEngine;

using System.Collections.Generic;

using Lib.Core.Components;


using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Data;

using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Lib.Engine.Audio;

using VC = VCProto;


using Game.Workers.Meta;

using Game.Entity;


namespace Game.UIControllers.Common.Data
{
	[CreateAssetMenu(fileName = "Shared Dictionary Data", menuName = "VEGA/UI/Shared Dictionary Data")]
	public class SharedDictionaryData : ScriptableObject, ISerializationCallbackReceiver
	{
		#region Structs
		/// <summary>
		/// Key value pair structure, used to build our dictionaries
		/// </summary>
		[System.Serializable]
		public struct KeyValuePair
		{
			public string key;
			public string value;
		}
		#endregion
		
		public Dictionary<string, string> DictionaryData
		{
			get
			{
				return mDictionary;
			}
		}
		#region Unity Methods
		public void OnBeforeSerialize()
		{

		}
		
		/// <summary>
		/// The dictionary is cleared and rebuilt from the array, so entries added through
		/// DictionaryData are lost on the next deserialize. A repeated key keeps the value of its
		/// last occurrence.
		/// </summary>
		public void OnAfterDeserialize()
		{
			mDictionary.Clear();
			
			for(int i = 0; i < m_KeyValuePairs.Length; i++)
			{
				mDictionary[m_KeyValuePairs[i].key] = m_KeyValuePairs[i].value;
			}
		}
		#endregion
		
		#region Serialized Fields
		[SerializeField]
		private KeyValuePair[] m_KeyValuePairs;
		#endregion
		
		#region Private Members
		private Dictionary<string, string> mDictionary = new Dictionary<string, string>();
		#endregion
	}
}
