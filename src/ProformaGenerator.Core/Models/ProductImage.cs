/*
 * Holds an optional product image path.
 */
namespace ProformaGenerator.Core.Models;

public sealed record ProductImage(string? Path)
{
    /// <summary>
    /// False for null, empty or whitespace-only paths.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(Path);
}
