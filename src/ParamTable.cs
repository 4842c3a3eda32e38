namespace AutoTask.Core;

/// <summary>The PARAM table read from a spreadsheet: its non-blank rows, in order.</summary>
public sealed class ParamTable
{
    public ParamTable(IReadOnlyList<SourceRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        Rows = rows;
    }

    /// <summary>A table with no rows.</summary>
    public static ParamTable Empty { get; } = new(Array.Empty<SourceRow>());

    public IReadOnlyList<SourceRow> Rows { get; }
}
