using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview;

/// <summary>Colours one cell of a preview grid.</summary>
public interface IPreviewStyle
{
    /// <summary>
    /// i is the column within the row.
    /// </summary>
    Color Paint(PreviewGrid grid, int i, int row);
}
