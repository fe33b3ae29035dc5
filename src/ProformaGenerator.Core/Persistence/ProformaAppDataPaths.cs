/*
 * Lays out the application's data folder. The constructor makes the root absolute and derives
 * every subfolder and the database path from it without touching the disk. EnsureCreated then
 * creates the folders and, when no database exists under the sqlite folder yet, moves the first
 * legacy database it finds there. The other methods build destination paths for backups, company
 * assets, product photos, attachments, generated PDFs and template packs, several passing the
 * given name through SanitizeFileName. CopyManagedFile copies a file to such a path.
 */
namespace ProformaGenerator.Core.Persistence;

public sealed class ProformaAppDataPaths
{
    public const string RootFolderName = "ProformaGenerator";
    public const string DatabaseFileName = "proforma.db";
    public const string SqliteDirectoryName = "sqlite";
    public const string LegacyDatabaseDirectoryName = "database";

    public ProformaAppDataPaths(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        // A relative root is resolved here against the current working directory, so later changes
        // of that directory do not move any derived path.
        Root = Path.GetFullPath(rootPath);

        SqliteDirectory = Path.Combine(Root, SqliteDirectoryName);
        DatabaseDirectory = SqliteDirectory;
        DatabasePath = Path.Combine(SqliteDirectory, DatabaseFileName);
        AssetsDirectory = Path.Combine(Root, "assets");
        CompanyAssetsDirectory = Path.Combine(AssetsDirectory, "company");
        ProductAssetsDirectory = Path.Combine(AssetsDirectory, "products");
        DocumentsDirectory = Path.Combine(Root, "documents");
        GeneratedDocumentsDirectory = Path.Combine(DocumentsDirectory, "generated");
        AttachmentsDirectory = Path.Combine(DocumentsDirectory, "attachments");
        TemplatesDirectory = Path.Combine(Root, "templates");
        BackupsDirectory = Path.Combine(Root, "backups");
        SettingsDirectory = Path.Combine(Root, "settings");
    }

    public string Root { get; }
    public string SqliteDirectory { get; }
    public string DatabaseDirectory { get; }
    public string DatabasePath { get; }
    public string AssetsDirectory { get; }
    public string CompanyAssetsDirectory { get; }
    public string ProductAssetsDirectory { get; }
    public string DocumentsDirectory { get; }
    public string GeneratedDocumentsDirectory { get; }
    public string AttachmentsDirectory { get; }
    public string TemplatesDirectory { get; }
    public string BackupsDirectory { get; }
    public string SettingsDirectory { get; }

    public static ProformaAppDataPaths ForLocalAppData()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new ProformaAppDataPaths(Path.Combine(localAppData, RootFolderName));
    }

    public static ProformaAppDataPaths ForRoot(string rootPath)
    {
        return new ProformaAppDataPaths(rootPath);
    }

    /// <summary>
    /// Directory.CreateDirectory also creates missing parents and does nothing for existing
    /// folders. That covers AssetsDirectory and DocumentsDirectory through their children and makes
    /// repeated calls harmless. The migration runs last, after SqliteDirectory exists.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(SqliteDirectory);
        Directory.CreateDirectory(CompanyAssetsDirectory);
        Directory.CreateDirectory(ProductAssetsDirectory);
        Directory.CreateDirectory(GeneratedDocumentsDirectory);
        Directory.CreateDirectory(AttachmentsDirectory);
        Directory.CreateDirectory(TemplatesDirectory);
        Directory.CreateDirectory(BackupsDirectory);
        Directory.CreateDirectory(SettingsDirectory);
        MigrateLegacyDatabasesIfNeeded();
    }

    public string CreateTimestampedBackupPath()
    {
        // Uses local time to the second, so two calls within the same second return the same path.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        return Path.Combine(BackupsDirectory, $"ProformaGenerator_Backup_{stamp}.pgbak");
    }

    /// <summary>
    /// The extension is lowercased and defaults to .png. For example, "logo" with Brand.PNG gives
    /// company/logo.png. logicalName is used as given, without sanitizing.
    /// </summary>
    public string GetCompanyAssetPath(string logicalName, string sourceFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);

        var extension = Path.GetExtension(sourceFilePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".png";
        }

        return Path.Combine(CompanyAssetsDirectory, $"{logicalName}{extension.ToLowerInvariant()}");
    }

    /// <summary>
    /// The extension defaults to .jpg, and the item code is trimmed and sanitized, so "AB/12" with
    /// Photo.JPG gives products/AB-12.jpg.
    /// </summary>
    public string GetProductPhotoPath(string itemCode, string sourceFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);

        var extension = Path.GetExtension(sourceFilePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".jpg";
        }

        var safeItemCode = SanitizeFileName(itemCode);
        return Path.Combine(ProductAssetsDirectory, $"{safeItemCode}{extension.ToLowerInvariant()}");
    }

    /// <summary>
    /// Keeps the source file name, so two sources with the same name map to one path and overwrite
    /// each other through CopyManagedFile. A path ending in a separator has no file name and falls
    /// back to attachment.pdf.
    /// </summary>
    public string GetAttachmentPath(string sourceFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);

        var sourceFileName = Path.GetFileName(sourceFilePath);
        if (string.IsNullOrWhiteSpace(sourceFileName))
        {
            sourceFileName = "attachment.pdf";
        }

        return Path.Combine(AttachmentsDirectory, sourceFileName);
    }

    public string GetGeneratedPdfPath(string invoiceNumber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invoiceNumber);

        // Invoice numbers that differ only in characters invalid in file names map to the same
        // file; for example, "PI/001" becomes PI-001.pdf.
        var safeInvoiceNumber = SanitizeFileName(invoiceNumber);
        return Path.Combine(GeneratedDocumentsDirectory, $"{safeInvoiceNumber}.pdf");
    }

    /// <summary>
    /// A blank extension becomes .pgtemplate, a missing dot is added, and the result is lowercased,
    /// so "ZIP" gives .zip.
    /// </summary>
    public string GetTemplatePackPath(string templateName, string extension = ".pgtemplate")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".pgtemplate";
        }

        if (!extension.StartsWith('.'))
        {
            extension = $".{extension}";
        }

        return Path.Combine(TemplatesDirectory, $"{SanitizeFileName(templateName)}{extension.ToLowerInvariant()}");
    }

    /// <summary>
    /// Throws FileNotFoundException when the source is absent, creates the destination folder if
    /// needed, and replaces any file already at the destination.
    /// </summary>
    public static string CopyManagedFile(string sourceFilePath, string destinationFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFilePath);

        if (!File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("Source file was not found.", sourceFilePath);
        }

        var destinationDirectory = Path.GetDirectoryName(destinationFilePath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        File.Copy(sourceFilePath, destinationFilePath, overwrite: true);
        return destinationFilePath;
    }

    /// <summary>
    /// Runs only while DatabasePath does not exist. Candidates are checked in array order, and only
    /// the first one found is moved, not copied, so it no longer exists at its old place. The last
    /// candidate lies outside Root, under local application data.
    /// </summary>
    private void MigrateLegacyDatabasesIfNeeded()
    {
        if (File.Exists(DatabasePath))
        {
            return;
        }

        var legacyDatabasePaths = new[]
        {
            Path.Combine(Root, LegacyDatabaseDirectoryName, DatabaseFileName),
            Path.Combine(Root, "proforma-generator.db"),
            Path.Combine(Root, LegacyDatabaseDirectoryName, "proforma-generator.db"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PerformaGenerator",
                "performa-generator.db")
        };

        foreach (var legacyPath in legacyDatabasePaths)
        {
            if (File.Exists(legacyPath))
            {
                Directory.CreateDirectory(SqliteDirectory);
                File.Move(legacyPath, DatabasePath);
                return;
            }
        }
    }

    /// <summary>
    /// Trims, then replaces each character the platform forbids in file names with '-'. A result
    /// that is blank, as from "   ", becomes "file".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "file" : safe;
    }
}
