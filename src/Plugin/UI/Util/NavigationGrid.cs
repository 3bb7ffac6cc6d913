using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Worldhalla.Plugin.UI.Util;

// Arrow-key focus wiring for a screen laid out as columns of rows of cells. Left/right stay inside a
// row and only cross into the next column once its end is reached. Up/down move within a column;
// wrap-around is disabled so a column's order always means something.
public sealed class NavigationGrid
{
    /// <summary>
    /// Indexed as [column][row][cell]. Null entries are allowed and are skipped both as sources and
    /// as targets.
    /// </summary>
    private readonly Selectable[][][] columns;

    public NavigationGrid(params Selectable[][][] columns)
    {
        this.columns = columns;
    }

    public void Apply()
    {
        for (int column = 0; column < columns.Length; column++)
        for (int row = 0; row < columns[column].Length; row++)
        for (int index = 0; index < columns[column][row].Length; index++)
        {
            var cell = columns[column][row][index];
            if (cell == null) continue;

            cell.navigation = new Navigation {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = Sideways(column, row, index, -1),
                selectOnRight = Sideways(column, row, index, +1),
                selectOnUp = Vertical(column, row, index, -1),
                selectOnDown = Vertical(column, row, index, +1),
            };
        }
    }

    // Stay within the row while this column has cells left, then cross into the column that does lie
    // that way; wrap-around stays disabled so the ends of the row are the ends of the controls.
    private Selectable Sideways(int column, int row, int index, int step)
    {
        var cells = columns[column][row];
        // This walks past unusable cells in the same row instead of stopping at the first one.
        for (int at = index + step; at >= 0 && at < cells.Length; at += step)
            if (IsUsable(cells[at])) return cells[at];

        int next = column + step;
        // The outermost columns have no sideways neighbour, so there is no wrap-around.
        if (next < 0 || next >= columns.Length) return null;

        // Land on the next column's cell lying on the same row height, so the handoff follows a row
        // rather than jumping to the other end of the next column.
        float height = cells[index].transform.position.y;
        return columns[next]
            .SelectMany(rowCells => rowCells)
            .Where(IsUsable)
            .OrderBy(cell => Mathf.Abs(cell.transform.position.y - height))
            .FirstOrDefault();
    }

    // Down/up move rows while staying in the column. When the neighbour at this index is unusable the
    // first usable cell of that row is taken instead; rows with none are skipped.
    private Selectable Vertical(int column, int row, int index, int step)
    {
        var rows = columns[column];
        for (int at = row + step; at >= 0 && at < rows.Length; at += step)
        {
            var neighbours = rows[at];
            // An empty row has no cell to take; a shorter neighbouring row takes its last cell.
            if (neighbours.Length == 0) continue;
            int alignedWith = Mathf.Min(index, neighbours.Length - 1);
            if (IsUsable(neighbours[alignedWith])) return neighbours[alignedWith];

            var usable = neighbours.FirstOrDefault(IsUsable);
            if (usable != null) return usable;
        }
        return null;
    }

    private static bool IsUsable(Selectable selectable) =>
        selectable != null && selectable.gameObject.activeInHierarchy && selectable.IsInteractable();
}
