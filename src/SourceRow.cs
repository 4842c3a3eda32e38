namespace AutoTask.Core;

/// <summary>One row of a sheet: its one-based source line and its cell values.</summary>
public readonly record struct SourceRow(int Line, IReadOnlyList<string> Cells)
{
    /// <summary>True when every cell is null or whitespace, so a row with no cells is blank.</summary>
    public bool IsBlank => Cells.All(string.IsNullOrWhiteSpace);
}
