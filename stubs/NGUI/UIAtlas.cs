// Stands in for NGUI: UIAtlas, the texture that holds the sprites a UISprite names. Nothing is
// drawn here, so the atlas only marks the object that sprites point to.
using UnityEngine;

public class UIAtlas : MonoBehaviour
{
}
