using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview.Styles
{
    /// How one map colour is derived from the fields of a `PreviewGrid` at one
    /// point.
    public interface IPreviewStyle
    {
        /// <summary>
        /// i indexes a point within the given row of the grid.
        /// </summary>
        Color Paint(PreviewGrid grid, int i, int row);
    }
}
