namespace ProformaGenerator.Core.Import;

public enum ImportRowStatus
{
    Valid,
    Update,
    Error,
}

public enum SpreadsheetImportKind
{
    Customers,
    Products,
}
