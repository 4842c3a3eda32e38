namespace AutoTask.Core;

/// <summary>Builds the <see cref="ParamTable"/> from the source rows of a sheet.</summary>
public static class ParamTableAudit
{
    /// <summary>
    /// The table's rows are the source rows that are not blank, in order, each keeping its
    /// source line and cells.
    /// </summary>
    public static ParamTable ToTable(IReadOnlyList<SourceRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return new ParamTable(rows.Where(row => !row.IsBlank).ToArray());
    }
}
