/*
 * Binds a UITexture to a context. When the context updates, the image path and name go to a
 * UITextureLoader that is created on demand, which loads the image and fades it in. ImagePath is
 * also the bind string, so its bracketed default names the context key that holds the image
 * folder. The setters refresh the context only when a value changes, and LoadImageWithNoContext
 * builds the path without any context.
 */
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;

[AddComponentMenu("Context/Context UI Texture Component")]
[RequireComponent(typeof(TweenAlpha))]
[RequireComponent(typeof(UITexture))]
public class UITextureComponent : ContextBindComponent
{
    #region Attributes
    [SerializeField]
    private string ImagePath = "[rootPath]";

    [SerializeField]
    private string ImageName = "icon.png";

    [SerializeField]
    private GameObject mLoadingGameObject;
    Lib.Engine.Components.GUI.UITextureLoader mLoader;
    #endregion

    protected override void Awake()
    {
        // The loader is created before base.Awake runs; UpdateValue also creates it if needed.
        GetOrCreateLoader();
        base.Awake();
    }

    protected override void OnTaldevexDestroy()
    {
        base.OnTaldevexDestroy();
        // Disposing cancels any pending load and makes late callbacks return early.
        Lib.Core.Process.Disposable.SafeDispose(ref mLoader);
    }

    private Lib.Engine.Components.GUI.UITextureLoader GetOrCreateLoader()
    {
        if (mLoader == null)
        {
            TweenAlpha alphaTween = GetComponent<TweenAlpha>();
            UITexture texture = GetComponent<UITexture>();
            mLoader = new Lib.Engine.Components.GUI.UITextureLoader(gameObject, mLoadingGameObject, alphaTween, texture);
            mLoader.Init();
        }
        return mLoader;
    }

    public void SetRootPath(string value)
    {
        if (ImagePath == value) { return; }
        ImagePath = value;

        RefreshContext();
    }

    public void SetImageName (string value)
    {
        if (ImageName == value) { return; }
        ImageName = value;

        RefreshContext();
    }

    public void SetImageAndPath(string imagePath, string image)
    {
        if (ImagePath == imagePath && ImageName == image) { return; }
        ImagePath = imagePath;
        ImageName = image;

        RefreshContext();
    }

    public override string GetBindString()
    {
        return ImagePath;
    }

    protected override void UpdateValue(Lib.Engine.GameData.Context context)
    {
        Lib.Engine.Components.GUI.UITextureLoader loader = GetOrCreateLoader();
        loader.LoadImageFromContext(context, ImagePath, ImageName);
    }

    /// <summary>
    /// Treats ImagePath as a literal folder, so a bracketed key is not resolved here.
    /// </summary>
    public void LoadImageWithNoContext()
    {
        Lib.Engine.Components.GUI.UITextureLoader loader = GetOrCreateLoader();

        if (string.IsNullOrEmpty(ImagePath))
        {
            loader.LoadImage(StringUtil.EmptyStringBuilder.Append("GameAssets/UIComponents/").Append(ImageName).ToString());
        }
        else
        {
            loader.LoadImage(StringUtil.EmptyStringBuilder.Append("GameAssets/UIComponents/").Append(ImagePath).Append("/").Append(ImageName).ToString());
        }
    }
}
