namespace ProformaGenerator.Core.Models;

public enum DocumentEventType
{
    Created,
    Edited,
    Issued,
    Duplicated,
    Exported,
    Cancelled,
    Converted,
}
