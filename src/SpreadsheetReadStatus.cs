namespace AutoTask.Core;

/// <summary>The outcome of reading a spreadsheet file.</summary>
public enum SpreadsheetReadStatus
{
    Ok,
    Missing,
    FileInUse,
    NotSpreadsheet,
    Empty,
    Encrypted,
}
