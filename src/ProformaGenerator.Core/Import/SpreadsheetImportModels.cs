/*
 * Holds an import preview whose rows are tagged New, Update or Error, rolled up into a summary
 * line and an overall import flag.
 */
namespace ProformaGenerator.Core.Import;

public enum ImportRowStatus
{
    New,
    Update,
    Error,
}

public enum SpreadsheetImportKind
{
    Customers,
    Products,
}

public sealed record ImportPreviewRow(
    int RowNumber,
    string Key,
    string Detail,
    ImportRowStatus Status,
    string Message,
    object? Entity = null)
{
    public bool CanImport => Status is ImportRowStatus.New or ImportRowStatus.Update;
}

public sealed record SpreadsheetImportPreview(
    string Kind,
    string Path,
    IReadOnlyList<ImportPreviewRow> Rows,
    IReadOnlyList<string> FileErrors)
{
    /// <summary>
    /// Counts each status separately; for example, two New rows and one Error give "2 new, 0
    /// updates, 1 errors".
    /// </summary>
    public string SummaryText =>
        $"{Rows.Count(row => row.Status == ImportRowStatus.New)} new, "
        + $"{Rows.Count(row => row.Status == ImportRowStatus.Update)} updates, "
        + $"{Rows.Count(row => row.Status == ImportRowStatus.Error)} errors";

    /// <summary>
    /// Needs no file-level errors and at least one New or Update row, so an empty row list gives
    /// false.
    /// </summary>
    public bool CanImport => FileErrors.Count == 0 && Rows.Any(row => row.CanImport);
}
