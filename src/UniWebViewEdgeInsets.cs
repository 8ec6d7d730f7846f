/*
 * Serializable set of four integer inset values with value equality. Equals compares all four
 * fields. The hash is their sum, so equal insets hash alike, and (1,2,3,4) shares hash 10 with
 * (4,3,2,1).
 */
using UnityEngine;

[System.Serializable]
public class UniWebViewEdgeInsets {
	public int top;
	public int left;
	public int bottom;
	public int right;
	
	public UniWebViewEdgeInsets(int aTop, int aLeft, int aBottom, int aRight)
	{
		top = aTop;
		left = aLeft;
		bottom = aBottom;
		right = aRight;
	}
	
	public override int GetHashCode ()
	{
		return (top + left + bottom + right).GetHashCode ();
	}
	
	public override bool Equals (object obj)
	{
		if (obj == null || GetType () != obj.GetType()) {
			return false;
		}
		UniWebViewEdgeInsets insets = (UniWebViewEdgeInsets)obj;
		return top == insets.top && left == insets.left && bottom == insets.bottom && right == insets.right;
	}
	
	/// <summary>
	/// Both operators call Equals on the left operand.
	/// </summary>
	public static bool operator ==(UniWebViewEdgeInsets inset1, UniWebViewEdgeInsets inset2) {
		return inset1.Equals(inset2);
	}
		
	public static bool operator !=(UniWebViewEdgeInsets inset1, UniWebViewEdgeInsets inset2) {
		return !inset1.Equals(inset2);
	}
}
