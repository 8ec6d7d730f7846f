/*
 * Displays an item's mark level either as a text label or as a pair of sprites, chosen by
 * m_UseSprite on Awake. Updates only ever change the sprite names: level 0 maps to the enhanced
 * icons, and levels 1 to the array length map to the array entries.
 */
using Lib.Engine.Components;
using UnityEngine;

public class MarkLevelComponent : ContextBindComponent
{
    [SerializeField] private bool m_UseSprite;
    [SerializeField] private UISprite m_MarkSprite;
    [SerializeField] private UISprite m_MaxMarkSprite;
    /// <summary>
    /// Indexed by markLevel - 1; m_MarkMaxSpriteNames is read at the same index.
    /// </summary>
    [SerializeField] private string[] m_MarkSpriteNames = { "ui_icons_hull_mk1", "ui_icons_hull_mk2", "ui_icons_hull_mk3", "ui_icons_hull_mk4", "ui_icons_hull_mk5", "ui_icons_hull_mk6" };
    [SerializeField] private string[] m_MarkMaxSpriteNames = { "ui_icons_hull_mk1_max", "ui_icons_hull_mk2_max", "ui_icons_hull_mk3_max", "ui_icons_hull_mk4_max", "ui_icons_hull_mk5_max", "ui_icons_hull_mk6_max" };
    [SerializeField] private UILabel m_MarkLabel;
    [SerializeField] private string m_BindString = "[markLevel]";
    [SerializeField] private int m_LabelSize = 22;

    protected override void Awake()
    {
        // Only the element matching the chosen mode stays active; the label's text is never set by
        // this component.
        if (m_MarkLabel != null)
        {
            m_MarkLabel.fontSize = m_LabelSize;
            m_MarkLabel.gameObject.SetActive(!m_UseSprite);
        }
        if (m_MarkSprite != null)
        {
            m_MarkSprite.gameObject.SetActive(m_UseSprite);
        }
        if (m_MaxMarkSprite != null)
        {
            m_MaxMarkSprite.gameObject.SetActive(m_UseSprite);
        }

        base.Awake();
    }

    public override string GetBindString()
    {
        return m_BindString;
    }

    protected override void UpdateValue(Lib.Engine.GameData.Context context)
    {
        if (m_MarkSprite == null || !m_UseSprite)
        {
            return;
        }

        // A missing level reads as -1 and matches neither branch, so the sprites keep their
        // previous names.
        int markLevel = context.GetValueOrElse("markLevel", -1);

        //Since this is using a sprite, we need a special non sequential dictionary for 0; but for everything else do a sequential dictionary for markLevels 1 - 6
        if (markLevel == 0)
        {
            m_MarkSprite.spriteName = "ui_icons_hull_enhanced";
            if (m_MaxMarkSprite != null)
            {
                m_MaxMarkSprite.spriteName = "ui_icons_hull_enhanced_max";
            }
        }
        else if (markLevel > 0 && markLevel <= m_MarkSpriteNames.Length)
        {
            // For example, markLevel 3 reads index 2 and selects "ui_icons_hull_mk3"; a level
            // above the array length leaves the sprites unchanged.
            m_MarkSprite.spriteName = m_MarkSpriteNames[markLevel - 1];
            if (m_MaxMarkSprite != null)
            {
                m_MaxMarkSprite.spriteName = m_MarkMaxSpriteNames[markLevel - 1];
            }
        }
    }
}
