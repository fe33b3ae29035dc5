using System;
using System.Collections.Generic;
using System.Linq;
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.App.ViewModels;

public sealed class InvoiceLineItemEditorViewModel : ViewModelBase
{
    private readonly IReadOnlyList<Product> _catalog;
    private string _itemCode;
    private string _description;
    private string _hsnCode;
    private decimal _quantity;
    private string _unit;
    private decimal _rate;
    private decimal _discountAmount;
    private decimal _gstPercent;
    private decimal _cgstPercent;
    private decimal _sgstPercent;
    private decimal _igstPercent;
    private decimal _cessPercent;
    private TaxTreatment _taxTreatment;

    public InvoiceLineItemEditorViewModel(
        string itemCode,
        string description,
        decimal quantity,
        string unit,
        decimal rate,
        decimal discountAmount,
        decimal gstPercent,
        IReadOnlyList<Product> catalog = null,
        string hsnCode = null,
        decimal cgstPercent = 0m,
        decimal sgstPercent = 0m,
        decimal igstPercent = 0m,
        decimal cessPercent = 0m,
        TaxTreatment taxTreatment = TaxTreatment.InclusiveOfRate)
    {
        // A null catalog becomes an empty array, so the SelectedProduct lookup never runs on null.
        _catalog = catalog ?? Array.Empty<Product>();
        _itemCode = itemCode;
        _description = description;
        _hsnCode = hsnCode ?? string.Empty;
        _quantity = quantity;
        _unit = unit;
        _rate = rate;
        _discountAmount = discountAmount;
        _gstPercent = gstPercent;
        _cgstPercent = cgstPercent;
        _sgstPercent = sgstPercent;
        _igstPercent = igstPercent;
        _cessPercent = cessPercent;
        _taxTreatment = taxTreatment;

        // The split is derived only when none was given and GST is positive, for example 18
        // becomes CGST 9, SGST 9 and IGST 18. A split with any nonzero part is kept exactly as
        // passed.
        if (_cgstPercent == 0m && _sgstPercent == 0m && _igstPercent == 0m && _gstPercent > 0m)
        {
            _cgstPercent = _gstPercent / 2;
            _sgstPercent = _gstPercent / 2;
            _igstPercent = _gstPercent;
        }
    }

    public static InvoiceLineItemEditorViewModel FromDomain(InvoiceLineItem item, IReadOnlyList<Product> catalog = null)
    {
        return new InvoiceLineItemEditorViewModel(
            item.ItemCode,
            item.Description,
            item.Quantity,
            item.Unit,
            item.Rate,
            item.DiscountAmount,
            item.GstPercent,
            catalog,
            item.HsnCode,
            item.CgstPercent,
            item.SgstPercent,
            item.IgstPercent,
            item.CessPercent,
            item.TaxTreatment);
    }

    public static InvoiceLineItemEditorViewModel FromProduct(Product product, IReadOnlyList<Product> catalog = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        // Goes through the stored-item path, so the same split defaulting applies as for a saved
        // line.
        return FromDomain(InvoiceLineItem.FromProduct(product, 1m, 0m), catalog);
    }

    public IReadOnlyList<Product> Catalog => _catalog;

    public Product SelectedProduct
    {
        // Matches case-insensitively and returns the first match when codes repeat. It returns
        // null when nothing matches.
        get => _catalog.FirstOrDefault(product => string.Equals(product.ItemCode, ItemCode, StringComparison.OrdinalIgnoreCase));
        set
        {
            // A null selection is ignored, so clearing the picker leaves the line's fields as they
            // are.
            if (value is null)
            {
                return;
            }

            ApplyProductSnapshot(value);
            // Notifies again because ItemCode raises no change when the chosen product has the
            // same code as the current one.
            RaisePropertyChanged();
        }
    }

    public string ItemCode
    {
        get => _itemCode;
        set
        {
            if (!SetProperty(ref _itemCode, value))
            {
                return;
            }

            // SelectedProduct is computed from ItemCode, so bindings must re-read it after the
            // code changes.
            RaisePropertyChanged(nameof(SelectedProduct));
        }
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string HsnCode
    {
        get => _hsnCode;
        set => SetProperty(ref _hsnCode, value);
    }

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            if (SetProperty(ref _quantity, value))
            {
                RaiseMonetaryProperties();
            }
        }
    }

    public string Unit
    {
        get => _unit;
        set => SetProperty(ref _unit, value);
    }

    public decimal Rate
    {
        get => _rate;
        set
        {
            if (SetProperty(ref _rate, value))
            {
                RaiseMonetaryProperties();
            }
        }
    }

    public decimal DiscountAmount
    {
        get => _discountAmount;
        set
        {
            if (SetProperty(ref _discountAmount, value))
            {
                RaiseMonetaryProperties();
            }
        }
    }

    public decimal GstPercent
    {
        get => _gstPercent;
        set
        {
            if (SetProperty(ref _gstPercent, value))
            {
                // The split is replaced only when it disagrees with the new total. Changing 18 to
                // 12 over 9/9/18 gives 6/6/12, while a split that already matches is left alone.
                if (_cgstPercent + _sgstPercent != value || _igstPercent != value)
                {
                    CgstPercent = value / 2;
                    SgstPercent = value / 2;
                    IgstPercent = value;
                }

                RaiseMonetaryProperties();
            }
        }
    }

    public decimal CgstPercent
    {
        get => _cgstPercent;
        // Editing a split part changes neither GstPercent nor any derived amount.
        set => SetProperty(ref _cgstPercent, value);
    }

    public decimal SgstPercent
    {
        get => _sgstPercent;
        set => SetProperty(ref _sgstPercent, value);
    }

    public decimal IgstPercent
    {
        get => _igstPercent;
        set => SetProperty(ref _igstPercent, value);
    }

    public decimal CessPercent
    {
        get => _cessPercent;
        set => SetProperty(ref _cessPercent, value);
    }

    public TaxTreatment TaxTreatment
    {
        get => _taxTreatment;
        set => SetProperty(ref _taxTreatment, value);
    }

    public decimal GrossAmount => Quantity * Rate;

    /// <summary>
    /// Worked example: quantity 2, rate 100 and discount 50 give gross 200, taxable 150, tax at 18%
    /// of 27 and a total of 177. A discount above gross gives a taxable amount of 0.
    /// </summary>
    public decimal TaxableAmount => Math.Max(0m, GrossAmount - DiscountAmount);

    /// <summary>
    /// Tax uses only GstPercent; cess and TaxTreatment do not affect these amounts.
    /// </summary>
    public decimal TaxAmount => TaxableAmount * GstPercent / 100m;

    public decimal LineTotal => TaxableAmount + TaxAmount;

    public InvoiceLineItem ToDomain()
    {
        return new InvoiceLineItem(
            ItemCode,
            Description,
            Quantity,
            Unit,
            Rate,
            DiscountAmount,
            GstPercent,
            string.IsNullOrWhiteSpace(HsnCode) ? null : HsnCode.Trim(),
            CgstPercent,
            SgstPercent,
            IgstPercent,
            CessPercent,
            TaxTreatment);
    }

    private void ApplyProductSnapshot(Product product)
    {
        ItemCode = product.ItemCode;
        Description = string.IsNullOrWhiteSpace(product.Description) ? product.Name : product.Description;
        HsnCode = product.HsnCode ?? string.Empty;
        Unit = product.Unit;
        Rate = product.Rate;
        // Setting GstPercent first may reset the split to halves; the product's own split is then
        // written over it, so this order must stay.
        GstPercent = product.TotalGstPercent;
        CgstPercent = product.CgstPercent;
        SgstPercent = product.SgstPercent;
        IgstPercent = product.IgstPercent;
        // Cess and treatment are reset on every product pick, while quantity and discount keep
        // their current values.
        CessPercent = 0m;
        TaxTreatment = TaxTreatment.InclusiveOfRate;
        // Raised unconditionally because the setters above raise only when their value actually
        // changes.
        RaiseMonetaryProperties();
    }

    /// <summary>
    /// The amounts are computed on every read, so raising these names is what makes bound views
    /// refresh them.
    /// </summary>
    private void RaiseMonetaryProperties()
    {
        RaisePropertyChanged(nameof(GrossAmount));
        RaisePropertyChanged(nameof(TaxableAmount));
        RaisePropertyChanged(nameof(TaxAmount));
        RaisePropertyChanged(nameof(LineTotal));
    }
}
