/*
 * Holds one Texture2D and copies a render's pixels into it only when the render object or its
 * revision differs from the last upload. Refresh can therefore call Show every frame and pay for
 * an upload only when there are new pixels.
 */
using UnityEngine;
using Worldhalla.Plugin.UI.Preview.Rendering;
using Worldhalla.Plugin.UI.Util;

namespace Worldhalla.Plugin.UI.CreateWorld;

public sealed class PreviewTexture
{
    public readonly Texture2D texture;
    private object? uploaded;
    private int uploadedRevision;

    public PreviewTexture(int size)
    {
        texture = Shapes.NewTexture(size);
    }

    /// <summary>
    /// The count of painted rows serves as the revision, so each newly painted row triggers a
    /// re-upload.
    /// </summary>
    public void Show(PreviewRender render) => Show(render, render.PaintedRows, render.pixels);

    public void Show(DetailsRender render) => Show(render, render.Revision, render.pixels);

    private void Show(object render, int revision, Color32[] pixels)
    {
        if (ReferenceEquals(render, uploaded) && revision == uploadedRevision) 
            return;
        
        uploaded = render;
        uploadedRevision = revision;

        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: false);
    }
}
