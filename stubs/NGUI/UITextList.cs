// Stands in for NGUI: UITextList, a scrolling list of text lines shown in a label. Nothing in the
// game adds to it, so it only marks the object that holds the list.
using UnityEngine;

public class UITextList : MonoBehaviour
{
}
