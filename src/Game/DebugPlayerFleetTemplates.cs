/*
 * A Unity asset, creatable from the Assets create menu, that lists named ship template strings for
 * debug fleets. Init must run before ShipTemplates or DefaultShipTemplates are read, since both
 * stay null until then. Init builds a name-to-template dictionary and collects, in array order,
 * the names flagged as default fleet.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace Game
{
    [CreateAssetMenu(fileName = "Debug Player Fleet Templates", menuName = "VEGA/Debug/Debug Player Fleet Templates")]
    public sealed class DebugPlayerFleetTemplates : ScriptableObject
    {
        [Serializable]
        public struct NamedShipTemplate
        {
            public string Name;
            public string TemplateString;
            public bool IsDefaultFleet;
        }

        [SerializeField]
        NamedShipTemplate[] m_ShipTemplates;

        Dictionary<string, string> mShipTemplateLookup;

        public Dictionary<string, string> ShipTemplates
        {
            get { return mShipTemplateLookup; }
        }

        string[] mDefaultShipTemplates;

        public string[] DefaultShipTemplates
        {
            get { return mDefaultShipTemplates; }
        }

        public void Init()
        {
            mShipTemplateLookup = new Dictionary<string, string>(m_ShipTemplates.Length);

            List<string> defaultFleet = new List<string>(m_ShipTemplates.Length);
            foreach (NamedShipTemplate item in m_ShipTemplates)
            {
                // Indexer assignment rather than Add, so a repeated Name keeps the later template
                // instead of throwing, while the default list can still hold that name twice.
                mShipTemplateLookup[item.Name] = item.TemplateString;

                if(item.IsDefaultFleet)
                {
                    defaultFleet.Add(item.Name);
                }
            }

            mDefaultShipTemplates = defaultFleet.ToArray();
        }
    }
}
