/*
 * After the base loader instantiates its prefab, this spawns one copy of the resistance item
 * prefab and sizes it to a square share of this widget's width. It then hands the copy to the
 * prefab's display controller as its table item prefab and parks it under a hidden transform.
 */
using UIControllers.Common.DamageTypeResistance;
using UnityEngine;

namespace Lib.Engine.Components
{
    [RequireComponent(typeof(UIWidget))]
    internal class DamageResistanceDisplayWidgetLoader : WidgetPrefabLoader
    {
        [SerializeField]
        private GameObject m_DamageTypeResistanceItem;

        [SerializeField]
        private Transform m_HideSpawnedObject;

        [SerializeField]
        private int m_ItemDisplayCount = 4;

        protected override void OnPrefabInstantiated(GameObject newObj)
        {
            base.OnPrefabInstantiated(newObj);

            //Setup Damage Type Resistance Display
            if (m_DamageTypeResistanceItem != null)
            {
                UIWidget widget = GetComponent<UIWidget>();
                // Subtracts the item count from the width before the later division. Integer
                // division truncates: width 206 with 4 items gives 202 / 4 = 50 pixels per side.
                int width = widget.width - m_ItemDisplayCount;
                GameObject go = GameObject.Instantiate(m_DamageTypeResistanceItem);

                //Fetch the display controller
                DynamicDamageTypeResistanceDisplayController displayController = newObj.GetComponent<DynamicDamageTypeResistanceDisplayController>();
                if (displayController != null)
                {
                    #region Update the damage resistance item's width and height

                    //Fetch the UIwidget
                    UIWidget uiWidget = go.GetComponent<UIWidget>();
                    if (uiWidget != null)
                    {
                        int individualWidth = width / m_ItemDisplayCount;
                        //Equal resize for both width and height
                        uiWidget.height = individualWidth;
                        uiWidget.width = individualWidth;
                    }

                    #endregion

                    displayController.DynamicTaldevexTable.TableItemPrefab = go;
                }
                if (m_HideSpawnedObject != null)
                {
                    // Parenting under m_HideSpawnedObject and deactivating that object makes the
                    // spawned copy inactive in the hierarchy. Without a hidden parent, the copy is
                    // still assigned as the table prefab but stays active.
                    go.transform.parent = m_HideSpawnedObject;
                    //Hide the game object so it will reset the values when need to display again
                    m_HideSpawnedObject.gameObject.SetActive(false);
                }
            }
        }
    }
}
