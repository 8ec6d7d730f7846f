/*
 * Rebuilds a row of sprite widgets for a hull each time the bound context changes. UpdateValue
 * destroys the previous sprites and resolves a hull type from the context. It then looks up that
 * type's list of object ids in the RootView dictionary. It adds one sprite for the first id, plus
 * one per listed object whose first upgrade target is unlocked by the current tech level. Finally
 * it centres the row inside its parent widget and asks the table to lay the sprites out again.
 */
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Common
{
    public class MarkContextSpriteRow : ContextBindComponent
    {
        /// <summary>
        /// The default binds only type, although UpdateValue also reads coreHullRef and markLevel
        /// from the same context.
        /// </summary>
        [SerializeField]
        private string m_BindString = "[type]";
        [SerializeField]
        private GameObject m_SpritePrefab;
        [SerializeField]
        private UIWidget m_SpriteWidthWidget;
        [SerializeField]
        private TaldevexTableComponent m_Table;

        /// <summary>
        /// Holds the sprites spawned by the last update so the next update can destroy them;
        /// entries may already be destroyed, which is why they are null-checked.
        /// </summary>
        private List<GameObject> m_SpawnedSprites = new List<GameObject>();
        /// <summary>
        /// Recorded once, on the first centering pass, and used as the origin for every later
        /// offset.
        /// </summary>
        private Vector3 m_BasePosition;
        private bool m_HasBasePosition;

        public MarkContextSpriteRow()
        {

        }

        public override string GetBindString()
        {
            return m_BindString;
        }

        /// <summary>
        /// Sprites from the previous update are removed before new ones are added to the table,
        /// so the row is rebuilt each time the bind fires.
        /// </summary>
        protected override void UpdateValue(Lib.Engine.GameData.Context context)
        {
            // This check comes before the cleanup, so sprites from an earlier update stay in place
            // when the prefab is missing.
            if (m_SpritePrefab == null)
            {
                return;
            }

            foreach (GameObject oldSprite in m_SpawnedSprites)
            {
                if (oldSprite != null)
                {
                    NGUITools.Destroy(oldSprite);
                }
            }
            m_SpawnedSprites.Clear();

            //First determine the hull type, preferring the core hull reference
            string hullType = string.Empty;
            // A non-empty coreHullRef wins; type is read only when coreHullRef is empty or absent.
            string coreHullRef = context.GetValueOrElse("coreHullRef", string.Empty);
            if (!string.IsNullOrEmpty(coreHullRef))
            {
                hullType = coreHullRef;
            }                
            else
            {
                string type = context.GetValueOrElse("type", string.Empty);
                if (!string.IsNullOrEmpty(type))
                {
                    hullType = type;
                }
            }

            // The old sprites are already gone at this point, so the row is left empty and neither
            // the position nor the table layout is touched.
            if(string.IsNullOrEmpty(hullType))
            {
                return;
            }

            // Counts every sprite added below, and only this count feeds the centering width.
            int spriteCount = 0;
            List<string> hulls = new List<string>();
            if (Singleton<RootView>.Inst.HullMarkLookupDictionary().TryGetValue(hullType, out hulls))
            {
                if (hulls != null)
                {
                    //Show the required objects, with 20% alpha if the level is lower, 100% if equal or more
                    GameObject tmpGameObject;
                    // The base hull sprite is added whenever a list is found. Its alpha is never
                    // set here, so it keeps whatever the prefab has.
                    tmpGameObject = NGUITools.AddChild(m_Table.gameObject, m_SpritePrefab);
                    m_SpawnedSprites.Add(tmpGameObject);
                    spriteCount++;
                    ContextPathComponent contextPath = tmpGameObject.GetComponent<ContextPathComponent>();
                    if (contextPath != null)
                    {
                        contextPath.Path = StringUtil.EmptyStringBuilder.Append("/objects.").Append(hulls[0]).ToString();
                    }
                    // The loop also visits hulls[0]. Each entry adds at most one sprite, pointing
                    // at its first upgrade target rather than at the entry itself.
                    foreach (string stringToAdd in hulls)
                    {
                        Context tmpContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("/objects.").Append(stringToAdd).ToString());
                        string upgradeString = tmpContext.GetValueOrElse("upgradeInfo.0.upgradesTo.type", string.Empty);
                        if (!string.IsNullOrEmpty(upgradeString))
                        {
                            // Both reads default to -1, so a missing requirement always passes. If
                            // the tech value is missing too, -1 >= -1 still shows the sprite. With
                            // tech 3 and techVersion 4, the sprite is skipped.
                            int upgradeRequirement = tmpContext.GetValueOrElse("upgradeInfo.0.upgradeResearchType.techVersion", -1);
                            int currentResearchLevel = Context.Root.GetValueOrElse("instances.base.GameFeatures.tech", -1);
                            if (currentResearchLevel >= upgradeRequirement)
                            {
                                tmpGameObject = NGUITools.AddChild(m_Table.gameObject, m_SpritePrefab);
                                m_SpawnedSprites.Add(tmpGameObject);
                                spriteCount++;
                                contextPath = tmpGameObject.GetComponent<ContextPathComponent>();
                                if (contextPath != null)
                                {
                                    contextPath.Path = StringUtil.EmptyStringBuilder.Append("/objects.").Append(upgradeString).ToString();
                                }
                                UIWidget spriteWidget = tmpGameObject.GetComponent<UIWidget>();
                                if (spriteWidget != null)
                                {
                                    // The bound item's markLevel is compared with the upgrade
                                    // target's markLevel. For example, item level 2 against target
                                    // level 3 gives alpha 0.2, while level 3 against 3 gives 1.0.
                                    int markLevel = context.GetValueOrElse("markLevel", -1);
                                    Context tmpDataContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("/objects.").Append(upgradeString).ToString());
                                    int alphaMarkLevel = tmpDataContext.GetValueOrElse("markLevel", -1);
                                    spriteWidget.alpha = markLevel >= alphaMarkLevel ? 1.0f : 0.20f;
                                }
                            }
                        }
                    }
                }
            }
            UIWidget parentWidget = GetComponentInParent<UIWidget>();
            if (parentWidget != null)
            {
                //Attempt to center
                int spriteTotalWidth = m_SpriteWidthWidget.width * spriteCount;
                // This shift is applied to the position recorded on the first update, so repeated
                // updates do not move the row further. Integer division drops half a pixel; for
                // example, parent width 101 with 3 sprites of width 30 gives an offset of 5.
                if (!m_HasBasePosition)
                {
                    m_BasePosition = transform.localPosition;
                    m_HasBasePosition = true;
                }
                // When no sprites were added, spriteTotalWidth is 0 and the row shifts right by
                // half the parent width.
                transform.localPosition = m_BasePosition + new Vector3((parentWidget.width - spriteTotalWidth) / 2, 0, 0);
            }
            //Ensure correct positions and layout
            m_Table.FullReposition();
        }
    }
}
