// Stands in for NGUI: UITexture, a widget that shows a whole texture. It keeps the texture and
// material; nothing is drawn.
using UnityEngine;

public class UITexture : UIWidget
{
	[SerializeField] private Texture mTexture;
	[SerializeField] private Material mMaterial;

	public Texture mainTexture
	{
		get
		{
			if (mTexture != null) return mTexture;
			return mMaterial != null ? mMaterial.mainTexture : null;
		}
		set
		{
			if (mTexture == value) return;
			mTexture = value;
			MarkAsChanged();
		}
	}

	public Material material
	{
		get { return mMaterial; }
		set
		{
			if (mMaterial == value) return;
			mMaterial = value;
			MarkAsChanged();
		}
	}
}
