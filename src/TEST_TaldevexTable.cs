/*
 * Test harness for the dynamic table components, driven from UI buttons and editor context-menu
 * entries. PopulateArray refills every active single-type table with the integers 0 to n-1 and
 * fills the multi table with two alternating data classes. It then initialises the leaderboard.
 * Each multi-table item class returns from GetDataType the name of one data class. The item
 * classes build their label text from the Data they are given, inside OnCreate and before calling
 * the base OnCreate.
 */
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components.GUI.TaldevexTable;
using UnityEngine;

/// <summary>
/// Leaderboard rows are labelled "D:" followed by their GlobalPositionIndex. Any other data, such
/// as the plain ints from PopulateArray, is labelled with Data.ToString().
/// </summary>
public class TEST_TaldevexItem : DynamicTaldevexTableItem
{
    [SerializeField]
    private UILabel m_Label;

    protected override void OnCreate()
    {
        if (Data is LeaderboardTaldevexTableDataView.LeaderboardRowData)
        {
            m_Label.text = "D:" + ((LeaderboardTaldevexTableDataView.LeaderboardRowData)Data).GlobalPositionIndex;
            Debug.LogFormat("Creating LB Row With ID {0}", ((LeaderboardTaldevexTableDataView.LeaderboardRowData)Data).GlobalPositionIndex);
        }
        else
        {
            m_Label.text = Data.ToString();
            Debug.LogFormat("Creating Row With ID {0}", Data);
        }
        base.OnCreate();
    }
}

public class TEST_TaldevexTable : MonoBehaviour
{
    [SerializeField]
    private DynamicTaldevexTableComponent[] m_Tables;

    [SerializeField]
    private DynamicMultiTaldevexTableComponent m_MultiTable;

    [SerializeField]
    private Game.UIControllers.InfiniteLeaderboard.Components.InfiniteLeaderboardComponent m_Leaderboard;

    [SerializeField]
    private UIInput m_ArraySizeInput;

    [SerializeField]
    private UIInput m_JumpToInput;

    [SerializeField]
    private UIInput m_ScrollInput;

    /// <summary>
    /// int.Parse throws a FormatException if the size input holds anything other than an integer.
    /// </summary>
    public void TestArrayButton()
    {
        PopulateArray(int.Parse(m_ArraySizeInput.value));
    }

    public void JumpArrayButton()
    {
        JumpToItem(int.Parse(m_JumpToInput.value));
    }

    /// <summary>
    /// Unlike PopulateArray, this sets the scroll position on every table in m_Tables, whether or
    /// not it is active.
    /// </summary>
    public void ScrollPosButton()
    {
        foreach (var tableComponent in m_Tables)
        {
            tableComponent.ScrollPosition = float.Parse(m_ScrollInput.value);
        }
    }

    [ContextMenu("Test Array")]
    public void TestArray()
    {
        PopulateArray(100);
    }

    [ContextMenu("Test Array Small")]
    public void TestArraySmall()
    {
        PopulateArray(10);
    }

    /// <summary>
    /// In C#, a negative odd number gives -1 from value % 2, not 1, so testing for "not zero" also
    /// treats -3 as odd.
    /// </summary>
    public static bool IsOdd(int value)
    {
        return !(value % 2 == 0);
    }

    /// <summary>
    /// Only tables that are active and enabled are refilled. Each one is cleared, its Data is set
    /// to null and its scroll position is set before the new items are added. The context-menu
    /// entries also reach m_ScrollInput here, so that input must hold a parseable float.
    /// </summary>
    private void PopulateArray(int number)
    {
        for (int i = 0; i < m_Tables.Length; i++)
        {
            if (m_Tables[i].isActiveAndEnabled)
            {
                Debug.LogFormat("Updating Table {0}", i);
                m_Tables[i].Clear(true);
                m_Tables[i].Data = null;
                m_Tables[i].ScrollPosition = float.Parse(m_ScrollInput.value);
                List<int> items = new List<int>();
                // For example, number 3 gives the items [0, 1, 2].
                for (int j = 0; j < number; j++)
                {
                    items.Add(j);
                }
                m_Tables[i].AddItems(items, true);
            }
        }
        if (m_MultiTable.isActiveAndEnabled)
        {
            m_MultiTable.Clear(true);
            m_MultiTable.Data = null;
            m_MultiTable.ScrollPosition = float.Parse(m_ScrollInput.value);
            // Even indices get the _2 data class and odd indices get the _1 class: j=0 gives _2,
            // j=1 gives _1, j=2 gives _2.
            for (int j = 0; j < number; j++)
            {
                if (IsOdd(j))
                {
                    m_MultiTable.AddItem(new TEST_MultiSyviTia_1(j));
                }
                else
                {
                    m_MultiTable.AddItem(new TEST_MultiSyviTia_2(j));
                }
            }
            m_MultiTable.OnDataUpdated(true);
        }
        if (m_Leaderboard.isActiveAndEnabled)
        {
            Debug.LogFormat("Updating Leaderboard Tables");
            m_Leaderboard.Init(3);
        }
    }

    /// <summary>
    /// Sends the same index to every single table, the leaderboard and the multi table, without
    /// checking whether they are active. The tables centre the item.
    /// </summary>
    public void JumpToItem(int value)
    {
        for (int j = 0; j < m_Tables.Length; j++)
        {     
            m_Tables[j].JumpToItem(value, DynamicTaldevexTableComponent.Alignment.CENTRE);
        }
        m_Leaderboard.JumpToItem(value);

        m_MultiTable.JumpToItem(value, DynamicTaldevexTableComponent.Alignment.CENTRE);
    }
}

public class TEST_MultiTaldevexItem_1 : DynamicTaldevexTableItem
{
    [SerializeField]
    private UILabel m_Label;

    protected override void OnCreate()
    {
        // Data must be a TEST_MultiSyviTia_1, or the as-cast yields null and Index throws.
        m_Label.text = StringUtil.EmptyStringBuilder.Append(Data.ToString()).Append(" ").Append((Data as TEST_MultiSyviTia_1).Index).ToString();
        Debug.LogFormat("Creating Row With ID {0}", Data);
        base.OnCreate();
    }

    /// <summary>
    /// This string is the class name of the data object that PopulateArray creates for odd indices.
    /// </summary>
    public override string GetDataType()
    {
        return "TEST_MultiSyviTia_1";
    }
}


public class TEST_MultiTaldevexItem_2 : DynamicTaldevexTableItem
{
    [SerializeField]
    private UILabel m_Label;

    protected override void OnCreate()
    {
        m_Label.text = StringUtil.EmptyStringBuilder.Append(Data.ToString()).Append(" ").Append((Data as TEST_MultiSyviTia_2).Index).ToString();
        Debug.LogFormat("Creating Row With ID {0}", Data);
        base.OnCreate();
    }

    public override string GetDataType()
    {
        // This string is the class name of the data object that PopulateArray creates for even
        // indices.
        return "TEST_MultiSyviTia_2";
    }
}

/// <summary>
/// Data objects that hold only the loop index j from PopulateArray, which the matching item adds to
/// its label.
/// </summary>
class TEST_MultiSyviTia_1 : Disposable
{
    public int Index;

    public TEST_MultiSyviTia_1(int i)
    {
        Index = i;
    }
}

class TEST_MultiSyviTia_2 : Disposable
{
    public int Index;

    public TEST_MultiSyviTia_2(int i)
    {
        Index = i;
    }
}
