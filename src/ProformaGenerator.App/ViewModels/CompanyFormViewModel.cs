/*
 * Holds the editable company profile fields that the settings and onboarding screens share, and
 * converts between them and a CompanyProfile. LoadCompany fills the fields from a stored profile
 * and turns absent optional values into empty strings. Before building, subclasses call
 * HasRequiredFields; BuildCompany then trims the text and turns blank optional values back into
 * null. ChooseFile copies a picked file through CopyManagedFile and returns the new path, which
 * the subclass assigns to one of the path properties. StatusMessage carries all validation, copy
 * and save feedback.
 */
using Microsoft.Win32;
using ProformaGenerator.Core.Models;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.App.ViewModels;

/// <summary>
/// The company profile form that the Settings screen and the onboarding wizard share.
/// </summary>
public abstract class CompanyFormViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by the image pickers in the subclasses; in this dialog filter format, the text before
    /// the bar is the label shown and the text after it is the list of patterns.
    /// </summary>
    protected const string ImageFilter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";

    private string _companyName = string.Empty;
    private string _addressLine1 = string.Empty;
    private string _addressLine2 = string.Empty;
    private string _city = string.Empty;
    private string _state = string.Empty;
    private string _postalCode = string.Empty;
    /// <summary>
    /// Starts as India, which is the same fallback BuildCompany uses when the field is blank.
    /// </summary>
    private string _country = "India";
    private string _gstNumber = string.Empty;
    private string _panNumber = string.Empty;
    private string _phoneNumber = string.Empty;
    private string _email = string.Empty;
    private string _website = string.Empty;
    private string _bankName = string.Empty;
    private string _accountName = string.Empty;
    private string _accountNumber = string.Empty;
    private string _ifscCode = string.Empty;
    private string _termsAndConditions = string.Empty;
    private string? _logoPath;
    private string? _qrCodePath;
    private string? _signaturePath;
    private string? _termsDocumentPath;
    private string _statusMessage = string.Empty;

    public string CompanyName { get => _companyName; set => SetProperty(ref _companyName, value); }
    public string AddressLine1 { get => _addressLine1; set => SetProperty(ref _addressLine1, value); }
    public string AddressLine2 { get => _addressLine2; set => SetProperty(ref _addressLine2, value); }
    public string City { get => _city; set => SetProperty(ref _city, value); }
    public string State { get => _state; set => SetProperty(ref _state, value); }
    public string PostalCode { get => _postalCode; set => SetProperty(ref _postalCode, value); }
    public string Country { get => _country; set => SetProperty(ref _country, value); }
    public string GstNumber { get => _gstNumber; set => SetProperty(ref _gstNumber, value); }
    public string PanNumber { get => _panNumber; set => SetProperty(ref _panNumber, value); }
    public string PhoneNumber { get => _phoneNumber; set => SetProperty(ref _phoneNumber, value); }
    public string Email { get => _email; set => SetProperty(ref _email, value); }
    public string Website { get => _website; set => SetProperty(ref _website, value); }
    public string BankName { get => _bankName; set => SetProperty(ref _bankName, value); }
    public string AccountName { get => _accountName; set => SetProperty(ref _accountName, value); }
    public string AccountNumber { get => _accountNumber; set => SetProperty(ref _accountNumber, value); }
    public string IfscCode { get => _ifscCode; set => SetProperty(ref _ifscCode, value); }
    public string TermsAndConditions { get => _termsAndConditions; set => SetProperty(ref _termsAndConditions, value); }
    /// <summary>
    /// The four path properties have protected setters, so bindings cannot set them; they change
    /// only through LoadCompany or when a subclass assigns a ChooseFile result.
    /// </summary>
    public string? LogoPath { get => _logoPath; protected set => SetProperty(ref _logoPath, value); }
    public string? QrCodePath { get => _qrCodePath; protected set => SetProperty(ref _qrCodePath, value); }
    public string? SignaturePath { get => _signaturePath; protected set => SetProperty(ref _signaturePath, value); }
    public string? TermsDocumentPath { get => _termsDocumentPath; protected set => SetProperty(ref _termsDocumentPath, value); }

    public string StatusMessage
    {
        get => _statusMessage;
        protected set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Null optional values become empty strings so bound text boxes get text; the four paths are
    /// copied as they are and may stay null. Throws when company is null.
    /// </summary>
    public void LoadCompany(CompanyProfile company)
    {
        ArgumentNullException.ThrowIfNull(company);
        CompanyName = company.Name;
        AddressLine1 = company.Address.Line1;
        AddressLine2 = company.Address.Line2 ?? string.Empty;
        City = company.Address.City;
        State = company.Address.State;
        PostalCode = company.Address.PostalCode;
        Country = company.Address.Country;
        GstNumber = company.GstNumber ?? string.Empty;
        PanNumber = company.PanNumber ?? string.Empty;
        PhoneNumber = company.PhoneNumber ?? string.Empty;
        Email = company.Email ?? string.Empty;
        Website = company.Website ?? string.Empty;
        BankName = company.BankName ?? string.Empty;
        AccountName = company.AccountName ?? string.Empty;
        AccountNumber = company.AccountNumber ?? string.Empty;
        IfscCode = company.IfscCode ?? string.Empty;
        TermsAndConditions = company.TermsAndConditions ?? string.Empty;
        LogoPath = company.LogoPath;
        QrCodePath = company.QrCodePath;
        SignaturePath = company.SignaturePath;
        TermsDocumentPath = company.TermsDocumentPath;
    }

    /// <summary>
    /// Checks only the five mandatory fields and treats whitespace-only text as missing. On failure
    /// it sets the message and returns false; on success it leaves the current message as it was.
    /// </summary>
    protected bool HasRequiredFields()
    {
        if (string.IsNullOrWhiteSpace(CompanyName) ||
            string.IsNullOrWhiteSpace(AddressLine1) ||
            string.IsNullOrWhiteSpace(City) ||
            string.IsNullOrWhiteSpace(State) ||
            string.IsNullOrWhiteSpace(PostalCode))
        {
            StatusMessage = "Company name, address line 1, city, state and postal code are required.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Trims the typed text fields. AddressLine2 stays an empty string when blank, while the other
    /// optional fields go through NullIfBlank, so a stored null turns into an empty string on load
    /// and back into null on build.
    /// </summary>
    protected CompanyProfile BuildCompany()
    {
        // A blank or whitespace-only Country falls back to India, so the built address always
        // carries a country.
        return new CompanyProfile(
            CompanyName.Trim(),
            new Address(
                AddressLine1.Trim(),
                AddressLine2.Trim(),
                City.Trim(),
                State.Trim(),
                PostalCode.Trim(),
                string.IsNullOrWhiteSpace(Country) ? "India" : Country.Trim()),
            LogoPath,
            NullIfBlank(GstNumber),
            NullIfBlank(PanNumber),
            NullIfBlank(PhoneNumber),
            NullIfBlank(Email),
            NullIfBlank(Website),
            NullIfBlank(BankName),
            NullIfBlank(AccountName),
            NullIfBlank(AccountNumber),
            NullIfBlank(IfscCode),
            QrCodePath,
            SignaturePath,
            NullIfBlank(TermsAndConditions),
            TermsDocumentPath);
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or the copy throws, which lets callers write
    /// ChooseFile(...) ?? CurrentPath to keep the old value; only the failure case sets a status
    /// message. destination maps the picked file name to its target path.
    /// </summary>
    protected string? ChooseFile(string title, string filter, string label, Func<string, string> destination)
    {
        var openDialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
        };
        // ShowDialog returns a nullable bool, so both false and null count as a cancel.
        if (openDialog.ShowDialog() != true)
        {
            return null;
        }

        try
        {
            // The caller stores the path that CopyManagedFile returns, not the file name the user
            // picked.
            var path = ProformaAppDataPaths.CopyManagedFile(openDialog.FileName, destination(openDialog.FileName));
            // The copy exists at this point, but the profile only refers to it once the subclass
            // saves.
            StatusMessage = $"{label} added. Save the company profile to keep it.";
            return path;
        }
        catch (Exception exception)
        {
            StatusMessage = $"{label} copy failed: {exception.Message}";
            return null;
        }
    }

    /// <summary>
    /// Example: two spaces give null, and " abc " gives "abc".
    /// </summary>
    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
