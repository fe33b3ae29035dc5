/*
 * Builds an A4 proforma invoice page with QuestPDF from an InvoiceDocumentModel, and a
 * TemplateTheme picks the layout, the palette and which sections appear. Compose sends the work to
 * either a structured page or an airy page. Both page builders share a letterhead for continued
 * pages, a page footer, and helpers for line-item tables, the GST breakup, totals, the bank box,
 * terms and signatures. Each page stacks its content in one column: an intro block shown only on
 * the first page, then line items, totals and a closing block. EnsureSpace and ShowEntire hints
 * decide where page breaks fall. Colours come from theme.Palette apart from literal black and
 * white, and every money value is formatted by AmountInWords.FormatAmount with the model's
 * currency code.
 */
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ProformaGenerator.Core.Documents.Composition;

/// <summary>
/// Holds no state, so every call builds its output only from the model and theme passed in.
/// </summary>
public static class InvoiceDocumentComposer
{
    /// <summary>
    /// Body and header cells of the line-item tables use the same 8-point size. Header cells stand
    /// apart only through semi-bold weight and the header background.
    /// </summary>
    private const float LineItemFontSize = 8f;
    private const float LineItemHeaderFontSize = 8f;
    /// <summary>
    /// Caption size used for metadata labels, the QR hint, tax body cells, compact line-item
    /// sub-captions and the signature hints.
    /// </summary>
    private const float MutedCaptionSize = 7.5f;

    /// <summary>
    /// Only TemplateLayoutStyle.AiryTypography selects the airy page. Every other layout style,
    /// FormalHeader included, gets the structured page.
    /// </summary>
    public static void Compose(InvoiceDocumentModel model, TemplateTheme theme, IDocumentContainer container)
    {
        // Both arguments are checked before any page is added, so a null model or theme throws
        // before anything is drawn.
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(theme);

        if (theme.LayoutStyle == TemplateLayoutStyle.AiryTypography)
        {
            ComposeAiryPage(model, theme, container);
            return;
        }

        ComposeStructuredPage(model, theme, container);
    }

    /// <summary>
    /// Sections render in a fixed order: first-page header and parties, line items, amount in
    /// words, optional GST breakup, totals, then a closing block with bank, notes, terms,
    /// signatures and the banner.
    /// </summary>
    private static void ComposeStructuredPage(InvoiceDocumentModel model, TemplateTheme theme, IDocumentContainer container)
    {
        var palette = theme.Palette;
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(theme.PageMargin);
            // Sets the base text for the page to black with 1.25 line height. Spans below override
            // size and colour one by one.
            page.DefaultTextStyle(text => text.FontSize(theme.DefaultFontSize).FontColor(Colors.Black).LineHeight(1.25f));

            // The letterhead uses SkipOnce, so it appears from page two onward. On page one the
            // full header inside the ShowOnce item takes its place.
            page.Header().Element(header =>
                ComposeContinuedLetterhead(header, model, theme));
            page.Footer().Element(footer => ComposePageFooter(footer, model, theme));

            // column.Spacing puts theme.SectionSpacing between each top-level section below.
            page.Content().Column(column =>
            {
                column.Spacing(theme.SectionSpacing);

                // ShowOnce keeps the company header and the party boxes off later pages when the
                // content spills over. Its inner column repeats the section spacing because the
                // outer spacing does not reach nested items.
                column.Item().ShowOnce().Column(firstPage =>
                {
                    firstPage.Spacing(theme.SectionSpacing);
                    ComposeHeader(firstPage, model, theme);
                    ComposeCustomerSection(firstPage, model, theme);
                });

                // If less than 90 points remain on the page, the table starts on the next page, so
                // a header row is not left stranded at the bottom.
                column.Item().EnsureSpace(90f).Element(item => ComposeLineItems(item, model, theme));

                // The amount-in-words band sits inside a column so that EnsureSpace(120f) can push
                // it to a new page together with any space reserved after it.
                column.Item().EnsureSpace(120f).Column(amount =>
                {
                    ComposeAmountInWords(amount, model, theme);
                });

                // The breakup is drawn only when the theme enables it and there is at least one
                // row, so an empty table header never appears.
                if (theme.ShowGstBreakup && model.TaxSummaryRows.Count > 0)
                {
                    column.Item().EnsureSpace(100f).Element(item => ComposeTaxSummary(item, model, theme));
                }

                // ShowEntire moves the whole totals box to the next page instead of splitting its
                // rows across a break.
                column.Item().ShowEntire().Element(item => ComposeTotals(item, model, theme));

                column.Item().EnsureSpace(180f).Column(closing =>
                {
                    closing.Spacing(theme.SectionSpacing);

                    // This flag is separate from ShowBankDetailsInHeader, so a theme with both set
                    // shows the bank box twice.
                    if (theme.ShowStandaloneBankSection)
                    {
                        ComposeBankDetails(closing, model, theme);
                    }

                    // Null, empty or whitespace-only notes skip the box entirely.
                    if (theme.ShowNotes && !string.IsNullOrWhiteSpace(model.Notes))
                    {
                        closing.Item().Border(1).BorderColor(palette.Border).Padding(10f).Column(notes =>
                        {
                            notes.Spacing(3f);
                            notes.Item().Text("Notes").SemiBold().FontSize(8f).FontColor(palette.HeaderText);
                            notes.Item().Text(model.Notes).FontSize(8f).LineHeight(1.35f).FontColor(palette.MutedText);
                        });
                    }

                    // ComposeTerms returns without drawing when TermsLines is empty, which leaves
                    // this item blank.
                    if (theme.ShowTerms)
                    {
                        closing.Item().EnsureSpace(72f).Element(item => ComposeTerms(item, model, theme));
                    }

                    // Either flag adds the row. ComposeSignature always draws the signatory box,
                    // so a theme with only ShowAcceptanceBlocks set still gets it next to the
                    // acceptance box.
                    if (theme.ShowAcceptanceBlocks || theme.ShowSignatures)
                    {
                        closing.Item().ShowEntire().Element(item => ComposeSignature(item, model, theme));
                    }

                    // Added last in the closing block. It draws nothing when the footer message is
                    // blank.
                    ComposeThankYouBanner(closing, theme);
                });
            });
        });
    }

    /// <summary>
    /// Builds its intro inline instead of using ComposeHeader and ComposeCustomerSection. It always
    /// uses the compact line-item table whatever LineItemsStyle says, and it shows a shorter totals
    /// box with subtotal, tax and charges.
    /// </summary>
    private static void ComposeAiryPage(InvoiceDocumentModel model, TemplateTheme theme, IDocumentContainer container)
    {
        var palette = theme.Palette;
        var currency = model.CurrencyCode;

        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(theme.PageMargin);
            // No default font colour is set here, unlike the structured page. Uncoloured text
            // falls back to QuestPDF's default colour.
            page.DefaultTextStyle(text => text.FontSize(theme.DefaultFontSize).LineHeight(1.3f));

            page.Header().Element(header =>
                ComposeContinuedLetterhead(header, model, theme));
            page.Footer().Element(footer => ComposePageFooter(footer, model, theme));

            page.Content().Column(column =>
            {
                column.Spacing(theme.SectionSpacing);

                column.Item().ShowOnce().Column(intro =>
                {
                    intro.Spacing(8f);

                    intro.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            // The logo is skipped for a null or blank path. When a logo is drawn,
                            // the padded empty item after it adds an 8-point gap before the
                            // company name.
                            if (!string.IsNullOrWhiteSpace(model.LogoPath))
                            {
                                left.Item().Height(theme.LogoHeight).MaxWidth(140f).Image(model.LogoPath).FitArea();
                                left.Item().PaddingTop(8f);
                            }

                            left.Item().Text(model.CompanyName).FontSize(20f).Bold().FontColor(palette.Primary);
                            ComposeAddressBlock(left, model.CompanyAddressLines, palette.MutedText, 8.5f);
                            // Phone and email are joined by a middle dot on one caption line.
                            left.Item().PaddingTop(4f).Text(model.CompanyPhone + "  ·  " + model.CompanyEmail).FontSize(8f)
                                .FontColor(palette.MutedText);
                        });

                        // A fixed 16-point gutter. The two relative columns split the rest of the
                        // width equally.
                        row.ConstantItem(16f);

                        row.RelativeItem().AlignRight().Column(right =>
                        {
                            right.Item().Text("PROFORMA").FontSize(26f).Light().FontColor(palette.Primary);
                            right.Item().PaddingTop(4f).Text(model.InvoiceNumber).FontSize(12f).SemiBold();
                            right.Item().Text(model.InvoiceDateText).FontColor(palette.MutedText);
                            // The currency and status line shows only when the theme asks for
                            // export metadata.
                            if (theme.ShowExportMetadata)
                            {
                                right.Item().PaddingTop(6f).Text(model.CurrencyCode + "  ·  " + model.StatusText)
                                    .FontSize(8f)
                                    .FontColor(palette.MutedText);
                            }
                        });
                    });

                    // A 1.5-point rule in the primary colour separates the company block from the
                    // billing and shipping parties.
                    intro.Item().LineHorizontal(1.5f).LineColor(palette.Primary);

                    // The bill-to column shows a GSTIN line and the ship-to column does not, so
                    // the two columns can differ in height.
                    intro.Item().Row(row =>
                    {
                        row.RelativeItem().Column(bill =>
                        {
                            bill.Item().Text("Bill to").FontSize(8f).SemiBold().FontColor(palette.Primary);
                            bill.Item().PaddingTop(3f).Text(model.BillTo.Name).Bold();
                            ComposeAddressBlock(bill, model.BillTo.ResolvedAddressLines, palette.MutedText, 8.5f);
                            bill.Item().PaddingTop(3f).Text("GSTIN " + model.BillTo.GstNumber).FontSize(8f);
                        });

                        row.ConstantItem(20f);

                        row.RelativeItem().Column(ship =>
                        {
                            ship.Item().Text("Ship to").FontSize(8f).SemiBold().FontColor(palette.Primary);
                            ship.Item().PaddingTop(3f).Text(model.ShipTo.Name).Bold();
                            ComposeAddressBlock(ship, model.ShipTo.ResolvedAddressLines, palette.MutedText, 8.5f);
                        });
                    });
                });

                // Always compact here, so in this layout the grid table and its lines-total row
                // are never used.
                column.Item().EnsureSpace(90f).Element(item => ComposeCompactLineItems(item, model, theme));

                // ShowEntire keeps the 240-point right-aligned totals block on one page.
                column.Item().ShowEntire().AlignRight().Width(240f).Column(totals =>
                {
                    totals.Spacing(4f);
                    AddTotalRow(totals, "Subtotal", model.Totals.Subtotal, currency, palette);
                    // Uses TaxTotal and ChargeTotal. The discount, freight and insurance that
                    // ComposeTotals lists one by one do not appear as separate rows here.
                    AddTotalRow(totals, "Tax", model.Totals.TaxTotal, currency, palette);
                    AddTotalRow(totals, "Charges", model.Totals.ChargeTotal, currency, palette);
                    // The grand total sits in a band filled with the primary colour and white
                    // text, with a 100-point right-aligned amount slot like AddTotalRow.
                    totals.Item().PaddingTop(6f).Background(palette.Primary).PaddingVertical(10f).PaddingHorizontal(12f).Row(r =>
                    {
                        r.RelativeItem().Text("Total").Bold().FontColor(Colors.White);
                        r.ConstantItem(100f).AlignRight().Text(
                            AmountInWords.FormatAmount(model.Totals.GrandTotal, currency)).Bold().FontColor(Colors.White);
                    });
                });

                // Reserves 160 points so that the amount in words does not sit alone at the bottom
                // of a page.
                column.Item().EnsureSpace(160f).Column(closing =>
                {
                    closing.Spacing(theme.SectionSpacing);

                    // The amount in words sits at the top of the closing block, after the totals.
                    // The structured page puts it before the totals.
                    closing.Item()
                        .Border(1)
                        .BorderColor(palette.Border)
                        .Background(palette.AccentBackground)
                        .Padding(10f)
                        .Text(model.AmountInWordsText)
                        .Italic()
                        .FontSize(8.5f)
                        .FontColor(palette.MutedText);

                    // This EnsureSpace is nested inside the closing block. It moves only the
                    // breakup table, not the rest of the block.
                    if (theme.ShowGstBreakup && model.TaxSummaryRows.Count > 0)
                    {
                        closing.Item().EnsureSpace(100f).Element(item => ComposeTaxSummary(item, model, theme));
                    }

                    if (theme.ShowStandaloneBankSection)
                    {
                        ComposeBankDetails(closing, model, theme);
                    }

                    // Notes render as one inline paragraph, with a coloured label span followed by
                    // the text. The structured page draws them in a bordered box instead.
                    if (theme.ShowNotes && !string.IsNullOrWhiteSpace(model.Notes))
                    {
                        closing.Item().Text(text =>
                        {
                            text.Span("Notes  ").SemiBold().FontColor(palette.Primary);
                            text.Span(model.Notes).FontColor(palette.MutedText);
                        });
                    }

                    if (theme.ShowTerms)
                    {
                        closing.Item().EnsureSpace(72f).Element(item => ComposeTerms(item, model, theme));
                    }

                    // Unlike the structured page, ShowAcceptanceBlocks alone does not add the
                    // signature row here.
                    if (theme.ShowSignatures)
                    {
                        closing.Item().ShowEntire().Element(item => ComposeSignature(item, model, theme));
                    }
                });
            });
        });
    }

    /// <summary>
    /// Short running header for continuation pages: the company name on the left, the invoice
    /// number marked as continued on the right, and a thin rule under them.
    /// </summary>
    private static void ComposeContinuedLetterhead(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        // SkipOnce hides this header on the first page only. The bottom padding keeps continued
        // content off the rule.
        container.SkipOnce().PaddingBottom(8f).Column(column =>
        {
            column.Item().Row(row =>
            {
                row.RelativeItem().Text(model.CompanyName).FontSize(9f).SemiBold().FontColor(palette.HeaderText);
                row.RelativeItem().AlignRight().Text(model.InvoiceNumber + "  ·  continued").FontSize(8f).FontColor(palette.MutedText);
            });

            column.Item().PaddingTop(4f).LineHorizontal(0.75f).LineColor(palette.Border);
        });
    }

    /// <summary>
    /// Drawn on every page: a rule, then the company name, optional page numbers and the invoice
    /// number, all in 7-point muted text.
    /// </summary>
    private static void ComposePageFooter(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        container.PaddingTop(8f).Column(column =>
        {
            column.Item().LineHorizontal(0.75f).LineColor(palette.Border);
            column.Item().PaddingTop(6f).Row(row =>
            {
                row.RelativeItem().AlignLeft().Text(model.CompanyName).FontSize(7f).FontColor(palette.MutedText);
                // With page numbers off, the row has two relative items instead of three, so the
                // name and the invoice number each take half the width.
                if (theme.ShowPageNumbers)
                {
                    row.RelativeItem().AlignCenter().Text(text =>
                    {
                        text.DefaultTextStyle(style => style.FontSize(7f).FontColor(palette.MutedText));
                        text.Span("Page ");
                        // QuestPDF fills the current and total page numbers when it renders,
                        // giving for example "Page 2 of 3".
                        text.CurrentPageNumber();
                        text.Span(" of ");
                        text.TotalPages();
                    });
                }

                row.RelativeItem().AlignRight().Text(model.InvoiceNumber).FontSize(7f).FontColor(palette.MutedText);
            });
        });
    }

    /// <summary>
    /// Public so that other composers can reuse it. FormalHeader only changes the centred title,
    /// which becomes 17 points in PrimaryDark instead of 15 points in Primary.
    /// </summary>
    public static void ComposeHeader(ColumnDescriptor column, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        var formal = theme.LayoutStyle == TemplateLayoutStyle.FormalHeader;

        if (theme.ShowCenteredDocumentTitle)
        {
            column.Item().PaddingBottom(4f).AlignCenter().Text(model.DocumentTitle)
                .FontSize(formal ? 17f : 15f)
                .Bold()
                .LetterSpacing(0.04f)
                .FontColor(formal ? palette.PrimaryDark : palette.Primary);
        }

        // The currency and status caption sits right-aligned above the three-column row, in the
        // semi-bold caption size.
        if (theme.ShowExportMetadata)
        {
            column.Item().AlignRight().Text("Currency " + model.CurrencyCode + "    Status " + model.StatusText)
                .FontSize(MutedCaptionSize)
                .SemiBold()
                .FontColor(palette.MutedText);
        }

        // Relative weights of 4:2:3 plus two 10-point gutters. For a content width W, the company
        // column gets (W−20)×4/9, the QR column 2/9 and the meta column 3/9.
        column.Item().Row(row =>
        {
            row.RelativeItem(4f).Column(left =>
            {
                // The logo is skipped for a blank path. The padded empty item after it adds an
                // 8-point gap.
                if (!string.IsNullOrWhiteSpace(model.LogoPath))
                {
                    _ = left.Item().Height(theme.LogoHeight).MaxWidth(160f)
                        .Image(model.LogoPath).FitArea();
                    left.Item().PaddingTop(8f);
                }
                _ = left.Item().Text(model.CompanyName).FontSize(14f).Bold().FontColor(palette.HeaderText);
                // This empty padded item adds a 4-point gap between the company name and the
                // address lines.
                left.Item().PaddingTop(4f);
                ComposeAddressBlock(left, model.CompanyAddressLines, palette.MutedText, 8.5f);
                _ = left.Item().PaddingTop(5f).Text("Phone  " + model.CompanyPhone).FontSize(8f).FontColor(palette.MutedText);
                _ = left.Item().Text("Email  " + model.CompanyEmail).FontSize(8f).FontColor(palette.MutedText);
                // The website line is the only optional contact line. Phone and email print with
                // their labels even when empty.
                if (!string.IsNullOrWhiteSpace(model.CompanyWebsite))
                {
                    _ = left.Item().Text("Web  " + model.CompanyWebsite).FontSize(8f).FontColor(palette.MutedText);
                }
                _ = left.Item().PaddingTop(6f).Text("GSTIN  " + model.CompanyGstin).FontSize(8f).SemiBold();
                _ = left.Item().Text("PAN  " + model.CompanyPan).FontSize(8f);
            });

            row.ConstantItem(10f);

            // The centre column is added even without a QR code, so its 2/9 share stays blank and
            // the meta box keeps the same width.
            row.RelativeItem(2f).Column(center =>
            {
                if (!string.IsNullOrWhiteSpace(model.QrCodePath))
                {
                    _ = center.Item().AlignCenter().Width(64).Height(64).Image(model.QrCodePath).FitArea();
                    _ = center.Item().PaddingTop(4f).AlignCenter().Text("Scan to pay").FontSize(MutedCaptionSize).FontColor(palette.MutedText);
                }
            });

            row.ConstantItem(10f);

            row.RelativeItem(3f).Column(right =>
            {
                // The meta box is a two-column table with 2.2:3 widths. Each AddMetaRow call adds
                // two cells, so it fills exactly one row.
                _ = right.Item().Border(1).BorderColor(palette.Border).Padding(8f).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2.2f);
                        columns.RelativeColumn(3f);
                    });

                    AddMetaRow(table, "PI No.", model.InvoiceNumber, palette);
                    AddMetaRow(table, "Date", model.InvoiceDateText, palette);
                    AddMetaRow(table, "Valid until", model.ValidUntilText, palette);
                    AddMetaRow(table, "PO ref.", model.PoReference, palette);
                    AddMetaRow(table, "Salesperson", model.Salesperson, palette);
                    AddMetaRow(table, "Currency", model.CurrencyCode, palette);
                });

                // Optional bank box under the meta table. It is independent of the standalone bank
                // section added later in the page.
                if (theme.ShowBankDetailsInHeader)
                {
                    right.Item().PaddingTop(8f).Element(box => ComposeBankBox(box, model, theme));
                }
            });
        });
    }

    /// <summary>
    /// Bill-to and ship-to boxes get equal halves of the width with a 12-point gap between them.
    /// </summary>
    public static void ComposeCustomerSection(ColumnDescriptor column, InvoiceDocumentModel model, TemplateTheme theme)
    {
        column.Item().Row(row =>
        {
            row.RelativeItem().Element(container => ComposePartyBox(container, model.BillTo, theme));
            row.ConstantItem(12f);
            row.RelativeItem().Element(container => ComposePartyBox(container, model.ShipTo, theme));
        });
    }

    /// <summary>
    /// Only LineItemPresentation.Compact selects the compact table. Every other value draws the
    /// full grid with a lines-total row.
    /// </summary>
    public static void ComposeLineItems(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        if (theme.LineItemsStyle == LineItemPresentation.Compact)
        {
            ComposeCompactLineItems(container, model, theme);
            return;
        }

        ComposeGridLineItems(container, model, theme);
    }

    /// <summary>
    /// Bordered GST breakup: one table row per tax summary row, with amounts formatted in the
    /// model's currency.
    /// </summary>
    public static void ComposeTaxSummary(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        var currency = model.CurrencyCode;

        container.Border(1).BorderColor(palette.Border).Padding(10f).Column(column =>
        {
            column.Item().Text("GST breakup").FontSize(9f).Bold().FontColor(palette.Primary);
            column.Item().PaddingTop(6f).Table(table =>
            {
                // Six columns. The taxable value takes the width left after five fixed 48-point
                // columns. Each header and body row below adds exactly six cells, so cells fill
                // one row at a time.
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(48f);
                    columns.RelativeColumn();
                    columns.ConstantColumn(48f);
                    columns.ConstantColumn(48f);
                    columns.ConstantColumn(48f);
                    columns.ConstantColumn(48f);
                });

                // Cells declared in table.Header repeat at the top of each page when the breakup
                // table spans pages.
                table.Header(header =>
                {
                    HeaderTaxCell(header.Cell(), palette, "HSN");
                    HeaderTaxCell(header.Cell(), palette, "Taxable", alignRight: true);
                    HeaderTaxCell(header.Cell(), palette, "CGST", alignRight: true);
                    HeaderTaxCell(header.Cell(), palette, "SGST", alignRight: true);
                    HeaderTaxCell(header.Cell(), palette, "IGST", alignRight: true);
                    HeaderTaxCell(header.Cell(), palette, "CESS", alignRight: true);
                });

                foreach (var row in model.TaxSummaryRows)
                {
                    BodyTaxCell(table.Cell(), row.HsnCode);
                    BodyTaxCell(table.Cell(), AmountInWords.FormatAmount(row.TaxableValue, currency), alignRight: true);
                    BodyTaxCell(table.Cell(), AmountInWords.FormatAmount(row.CgstAmount, currency), alignRight: true);
                    BodyTaxCell(table.Cell(), AmountInWords.FormatAmount(row.SgstAmount, currency), alignRight: true);
                    BodyTaxCell(table.Cell(), AmountInWords.FormatAmount(row.IgstAmount, currency), alignRight: true);
                    BodyTaxCell(table.Cell(), AmountInWords.FormatAmount(row.CessAmount, currency), alignRight: true);
                }
            });
        });
    }

    /// <summary>
    /// Every row is drawn even when its value is zero, so the box always has seven label rows above
    /// the grand total band.
    /// </summary>
    public static void ComposeTotals(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        var currency = model.CurrencyCode;
        var totals = model.Totals;

        // A fixed 260-point width, right-aligned, so the box does not stretch across the page.
        container.AlignRight().Width(260f).Border(1).BorderColor(palette.Border).Padding(10f).Column(column =>
        {
            column.Spacing(3f);
            AddTotalRow(column, "Sub total", totals.Subtotal, currency, palette);
            AddTotalRow(column, "Discount", totals.DiscountTotal, currency, palette);
            AddTotalRow(column, "Freight", totals.Freight, currency, palette);
            AddTotalRow(column, "Insurance", totals.Insurance, currency, palette);
            AddTotalRow(column, "Other charges", totals.OtherCharges, currency, palette);
            AddTotalRow(column, "Taxable amount", totals.TaxableAmount, currency, palette);
            AddTotalRow(column, "Total GST", totals.TaxTotal, currency, palette);
            column.Item().PaddingTop(6f).Background(palette.Primary).PaddingVertical(9f).PaddingHorizontal(10f).Row(row =>
            {
                row.RelativeItem().Text("Grand total").Bold().FontColor(Colors.White);
                row.ConstantItem(110f).AlignRight().Text(AmountInWords.FormatAmount(totals.GrandTotal, currency)).Bold()
                    .FontColor(Colors.White);
            });
        });
    }

    /// <summary>
    /// Wraps the bank box in its own column item so it can sit among the closing sections.
    /// </summary>
    public static void ComposeBankDetails(ColumnDescriptor column, InvoiceDocumentModel model, TemplateTheme theme)
    {
        column.Item().Element(box => ComposeBankBox(box, model, theme));
    }

    /// <summary>
    /// Numbers each term by its position in TermsLines, unless the line already carries that number
    /// or starts with a dash.
    /// </summary>
    public static void ComposeTerms(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        // With no terms, nothing is drawn into the container, not even the border or the title.
        if (model.TermsLines.Count == 0)
        {
            return;
        }

        var palette = theme.Palette;
        container.Border(1).BorderColor(palette.Border).Padding(10f).Column(column =>
        {
            column.Item().Text("Terms & conditions").FontSize(9f).Bold().FontColor(palette.Primary);
            column.Item().PaddingTop(6f).Column(list =>
            {
                list.Spacing(3f);
                var index = 1;
                foreach (var term in model.TermsLines)
                {
                    var trimmed = term.Trim();
                    // Example: at index 2, " Price firm " becomes "2. Price firm", "2. Price firm"
                    // is kept as it is, and "- Note" stays unnumbered. A line numbered "1." at
                    // index 2 would still get a prefix: "2. 1. …".
                    var line = trimmed.StartsWith($"{index}.", StringComparison.Ordinal) || trimmed.StartsWith("-", StringComparison.Ordinal)
                        ? trimmed
                        : $"{index}. {trimmed}";
                    list.Item().Text(line).FontSize(8f).FontColor(palette.MutedText).LineHeight(1.35f);
                    // The index advances for every line, dash lines included, so numbering follows
                    // list position and skips the numbers of dash lines.
                    index++;
                }
            });
        });
    }

    /// <summary>
    /// A row of an optional customer-acceptance box and a signatory box that is always drawn. Each
    /// is at least 72 points tall.
    /// </summary>
    public static void ComposeSignature(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        container.Row(row =>
        {
            if (theme.ShowAcceptanceBlocks)
            {
                row.RelativeItem().Border(1).BorderColor(palette.Border).MinHeight(72f).Padding(10f).Column(left =>
                {
                    left.Item().Text("Customer acceptance").FontSize(9f).SemiBold().FontColor(palette.Primary);
                    left.Item().PaddingTop(28f).Text("Name / Signature / Date / Seal").FontSize(MutedCaptionSize)
                        .FontColor(palette.MutedText);
                });

                // The 12-point gutter is added only with the acceptance box, so a lone signatory
                // box takes the full row width.
                row.ConstantItem(12f);
            }

            row.RelativeItem().Border(1).BorderColor(palette.Border).MinHeight(72f).Padding(10f).Column(right =>
            {
                right.Item().AlignRight().Text("For " + model.CompanyName).FontSize(9f).SemiBold();
                // A blank signature path puts a 28-point spacer where the image would go, leaving
                // room to sign by hand.
                if (!string.IsNullOrWhiteSpace(model.SignaturePath))
                {
                    right.Item().PaddingTop(6f).AlignRight().Height(theme.SignatureHeight).MaxWidth(140).Image(model.SignaturePath)
                        .FitArea();
                }
                else
                {
                    right.Item().PaddingTop(28f);
                }

                right.Item().PaddingTop(4f).AlignRight().Text("Authorized signatory").FontSize(MutedCaptionSize)
                    .FontColor(palette.MutedText);
            });
        });
    }

    /// <summary>
    /// Delegates to the banner helper, so the output depends only on the theme's footer message.
    /// </summary>
    public static void ComposeFooter(ColumnDescriptor column, InvoiceDocumentModel model, TemplateTheme theme)
    {
        ComposeThankYouBanner(column, theme);
    }

    private static void ComposeThankYouBanner(ColumnDescriptor column, TemplateTheme theme)
    {
        // Null, empty or whitespace messages draw nothing.
        if (string.IsNullOrWhiteSpace(theme.FooterMessage))
        {
            return;
        }

        column.Item().PaddingTop(2f).AlignCenter().Text(theme.FooterMessage).FontSize(8f).SemiBold()
            .FontColor(theme.Palette.Primary);
    }

    /// <summary>
    /// Bordered band on the accent background: a 108-point label column beside the pre-built words
    /// text, which wraps in the remaining width.
    /// </summary>
    private static void ComposeAmountInWords(ColumnDescriptor column, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        column.Item().Border(1).BorderColor(palette.Border).Background(palette.AccentBackground).PaddingVertical(8f).PaddingHorizontal(10f).Row(row =>
        {
            row.ConstantItem(108f).Text("Amount in words").FontSize(8f).SemiBold().FontColor(palette.HeaderText);
            row.RelativeItem().Text(model.AmountInWordsText).FontSize(8.5f).LineHeight(1.3f);
        });
    }

    /// <summary>
    /// The bank box uses a primary-colour border instead of the neutral border, which sets it apart
    /// from the other boxes.
    /// </summary>
    private static void ComposeBankBox(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        var bank = model.Bank;
        container.Border(1).BorderColor(palette.Primary).Background(palette.AccentBackground).Padding(10f).Column(box =>
        {
            box.Spacing(2f);
            box.Item().Text("Bank details").FontSize(8.5f).Bold().FontColor(palette.Primary);
            box.Item().PaddingTop(4f).Text(bank.BankName).FontSize(8.5f).SemiBold();
            box.Item().Text("A/c name  " + bank.AccountName).FontSize(8f);
            box.Item().Text("A/c no.  " + bank.AccountNumber).FontSize(8f);
            box.Item().Text("IFSC  " + bank.IfscCode).FontSize(8f).SemiBold();
        });
    }

    /// <summary>
    /// Bordered party box: title, optional italic subtitle, name, resolved address lines, then
    /// GSTIN, phone and email lines. The last three are always printed, even when empty.
    /// </summary>
    private static void ComposePartyBox(IContainer container, DocumentPartyModel party, TemplateTheme theme)
    {
        var palette = theme.Palette;
        container.Border(1).BorderColor(palette.Border).Padding(10f).Column(box =>
        {
            _ = box.Item().Text(party.Title).FontSize(8f).Bold().LetterSpacing(0.03f)
                .FontColor(palette.Primary);
            if (!string.IsNullOrWhiteSpace(party.Subtitle))
            {
                _ = box.Item().PaddingTop(1f).Text(party.Subtitle).FontSize(7f).Italic().FontColor(palette.MutedText);
            }
            _ = box.Item().PaddingTop(5f).Text(party.Name).FontSize(10f).SemiBold();
            _ = box.Item().PaddingTop(3f);
            ComposeAddressBlock(box, party.ResolvedAddressLines, palette.MutedText, 8.5f);
            _ = box.Item().PaddingTop(5f).Text("GSTIN  " + party.GstNumber).FontSize(8f);
            _ = box.Item().Text("Phone  " + party.Phone).FontSize(8f).FontColor(palette.MutedText);
            _ = box.Item().Text("Email  " + party.Email).FontSize(8f).FontColor(palette.MutedText);
        });
    }

    /// <summary>
    /// Full grid table with eight columns, or nine when product photos are included, followed by a
    /// lines-total row.
    /// </summary>
    private static void ComposeGridLineItems(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        var currency = model.CurrencyCode;

        var showPhotos = model.IncludeProductPhotos;

        container.Table(table =>
        {
            // Column definitions and header titles below must stay in the same order and count. A
            // mismatch would shift every cell in the table.
            DefineGridLineItemColumns(table, showPhotos);

            table.Header(header =>
            {
                // The header has eight titles, nine with photos, matching the widths in
                // DefineGridLineItemColumns.
                var headers = new List<string> { "#" };

                if (showPhotos)
                {
                    headers.Add("Photo");
                }

                headers.AddRange(new[]
                {
                    "Code",
                    "Description",
                    "HSN",
                    "Qty",
                    "Rate",
                    "GST%",
                    "Amount"
                });

                foreach (var title in headers)
                {
                    ComposeLineItemHeaderCell(header.Cell(), palette, text => ComposeSingleLineText(text, title, LineItemHeaderFontSize, semiBold: true));
                }
            });

            foreach (var item in model.LineItems)
            {
                // Rows are striped by item.Index, not by loop position: an even Index gets the
                // accent background and an odd Index gets white.
                var rowBackground = item.Index % 2 == 0 ? palette.AccentBackground : "#FFFFFF";

                // Body cells must be added in header order. The photo cell is inserted in second
                // place only when photos are shown.
                ComposeLineItemBodyCell(table.Cell(), rowBackground, palette.Border,
                    text => ComposeSingleLineText(text, item.Index.ToString(), LineItemFontSize), alignRight: true);

                if (showPhotos)
                {
                    // The photo cell gets the same background, bottom border and vertical padding
                    // as the other body cells, with narrower 2-point side padding to fit the image
                    // box.
                    ComposeProductPhoto(table.Cell().Background(rowBackground).BorderBottom(1).BorderColor(palette.Border).PaddingVertical(5f).PaddingHorizontal(2f).AlignMiddle(), item.PhotoPath);
                }

                ComposeLineItemBodyCell(table.Cell(), rowBackground, palette.Border,
                    text => ComposeSingleLineText(text, item.ItemCode, LineItemFontSize));
                // The description cell is built inline so it can stack the unit as a smaller muted
                // caption under the description.
                table.Cell().Background(rowBackground).BorderBottom(1).BorderColor(palette.Border).PaddingVertical(5f)
                    .PaddingHorizontal(5f).AlignMiddle().Column(desc =>
                    {
                        desc.Item().Text(item.Description).FontSize(LineItemFontSize).LineHeight(1.3f);
                        desc.Item().PaddingTop(1f).Text(item.Unit).FontSize(7f).FontColor(palette.MutedText);
                    });
                ComposeLineItemBodyCell(table.Cell(), rowBackground, palette.Border,
                    text => ComposeSingleLineText(text, item.HsnCode, LineItemFontSize), alignRight: true);
                // N2 always shows two decimals, culture-formatted: 3 becomes "3.00" and, in en-US,
                // 1234.5 becomes "1,234.50".
                ComposeLineItemBodyCell(table.Cell(), rowBackground, palette.Border,
                    text => ComposeSingleLineText(text, $"{item.Quantity:N2}", LineItemFontSize), alignRight: true);
                ComposeLineItemBodyCell(table.Cell(), rowBackground, palette.Border,
                    text => ComposeSingleLineText(text, AmountInWords.FormatAmount(item.Rate, currency), LineItemFontSize), alignRight: true);
                // N0 shows the rate as a whole number, for example 18 becomes "18%". Fractional
                // rates appear rounded.
                ComposeLineItemBodyCell(table.Cell(), rowBackground, palette.Border,
                    text => ComposeSingleLineText(text, $"{item.GstPercent:N0}%", LineItemFontSize), alignRight: true);
                ComposeLineItemBodyCell(table.Cell(), rowBackground, palette.Border,
                    text => ComposeSingleLineText(text, AmountInWords.FormatAmount(item.LineTotal, currency), LineItemFontSize), alignRight: true);
            }

            // The label spans every column except the last, 7 of 8 or 8 of 9, so together with the
            // amount cell it fills exactly one table row.
            var totalSpan = (uint)(showPhotos ? 8 : 7);
            // Summed from the line items themselves. An empty list gives 0, and the value is
            // separate from model.Totals.
            var linesTotal = model.LineItems.Sum(line => line.LineTotal);

            table.Cell()
                .ColumnSpan(totalSpan)
                .BorderTop(1.25f)
                .BorderColor(palette.Primary)
                .PaddingVertical(6f)
                .PaddingHorizontal(5f)
                .AlignRight()
                .AlignMiddle()
                .Text(text => ComposeSingleLineText(text, "Lines total", LineItemFontSize, semiBold: true));

            table.Cell()
                .BorderTop(1.25f)
                .BorderColor(palette.Primary)
                .PaddingVertical(6f)
                .PaddingHorizontal(5f)
                .AlignRight()
                .AlignMiddle()
                .Text(text => ComposeSingleLineText(text, AmountInWords.FormatAmount(linesTotal, currency), LineItemFontSize, semiBold: true));
        });
    }

    /// <summary>
    /// Five-column table. Code, unit and HSN move into a caption under the description, an optional
    /// photo sits inside the description cell, and there is no lines-total row.
    /// </summary>
    private static void ComposeCompactLineItems(IContainer container, InvoiceDocumentModel model, TemplateTheme theme)
    {
        var palette = theme.Palette;
        var currency = model.CurrencyCode;
        var showPhotos = model.IncludeProductPhotos;

        container.Table(table =>
        {
            // The description takes whatever width the four fixed numeric columns leave, 212
            // points in all.
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(4.5f);
                columns.ConstantColumn(48f);
                columns.ConstantColumn(58f);
                columns.ConstantColumn(36f);
                columns.ConstantColumn(70f);
            });

            table.Header(header =>
            {
                foreach (var title in new[] { "Description", "Qty", "Rate", "GST", "Amount" })
                {
                    // Header cells are underlined in the primary colour instead of filled, and
                    // they repeat on each page the table spans.
                    header.Cell().BorderBottom(1.25f).BorderColor(palette.Primary)
                        .PaddingVertical(6f).PaddingHorizontal(4f).Text(title).FontSize(LineItemHeaderFontSize).SemiBold().FontColor(palette.Primary);
                }
            });

            foreach (var item in model.LineItems)
            {
                table.Cell().PaddingVertical(7f).PaddingHorizontal(4f)
                    .BorderBottom(0.5f).BorderColor(palette.Border).AlignMiddle().Row(row =>
                    {
                        // AutoItem sizes the photo slot to the fixed photo box, and the text
                        // column fills the rest of the cell.
                        if (showPhotos)
                        {
                            row.AutoItem().PaddingRight(8f).Element(cell => ComposeProductPhoto(cell, item.PhotoPath));
                        }

                        row.RelativeItem().Column(textCol =>
                        {
                            textCol.Item().Text(item.Description).FontSize(9f).LineHeight(1.3f);
                            textCol.Item().PaddingTop(1f)
                                .Text($"{item.ItemCode}  ·  {item.Unit}  ·  HSN {item.HsnCode}")
                                .FontSize(MutedCaptionSize)
                                .FontColor(palette.MutedText);
                        });
                    });

                table.Cell().PaddingVertical(7f).PaddingHorizontal(4f)
                    .BorderBottom(0.5f).BorderColor(palette.Border).AlignRight().AlignMiddle()
                    .Text($"{item.Quantity:N2}").FontSize(9f);

                table.Cell().PaddingVertical(7f).PaddingHorizontal(4f)
                    .BorderBottom(0.5f).BorderColor(palette.Border).AlignRight().AlignMiddle()
                    .Text(AmountInWords.FormatAmount(item.Rate, currency)).FontSize(9f);

                table.Cell().PaddingVertical(7f).PaddingHorizontal(4f)
                    .BorderBottom(0.5f).BorderColor(palette.Border).AlignRight().AlignMiddle()
                    .Text($"{item.GstPercent:N0}%").FontSize(9f);

                table.Cell().PaddingVertical(7f).PaddingHorizontal(4f)
                    .BorderBottom(0.5f).BorderColor(palette.Border).AlignRight().AlignMiddle()
                    .Text(AmountInWords.FormatAmount(item.LineTotal, currency)).FontSize(9f).SemiBold();
            }
        });
    }

    /// <summary>
    /// Draws a box of fixed size from ProformaDocumentHelpers. A blank path leaves the box empty,
    /// so rows with and without photos keep the same alignment.
    /// </summary>
    private static void ComposeProductPhoto(IContainer container, string? photoPath)
    {
        container.AlignCenter().AlignMiddle().Width(ProformaDocumentHelpers.ProductPhotoBoxWidth).Height(ProformaDocumentHelpers.ProductPhotoBoxHeight).Element(box =>
        {
            if (!string.IsNullOrWhiteSpace(photoPath))
            {
                box.Image(photoPath).FitArea();
            }
        });
    }

    /// <summary>
    /// One 20-point index column, an optional photo column, fixed columns for the code and numeric
    /// fields, and a 3.4-weight relative description column that takes the leftover width.
    /// </summary>
    private static void DefineGridLineItemColumns(TableDescriptor table, bool showPhotos)
    {
        table.ColumnsDefinition(columns =>
        {
            columns.ConstantColumn(20f);
            if (showPhotos)
            {
                columns.ConstantColumn(ProformaDocumentHelpers.ProductPhotoColumnWidth);
            }
            columns.ConstantColumn(52f);
            columns.RelativeColumn(3.4f);
            columns.ConstantColumn(48f);
            columns.ConstantColumn(38f);
            columns.ConstantColumn(54f);
            columns.ConstantColumn(32f);
            columns.ConstantColumn(68f);
        });
    }

    /// <summary>
    /// The callback writes the spans, supplying size and weight, and the header text colour is set
    /// afterwards through the descriptor's default style.
    /// </summary>
    private static void ComposeLineItemHeaderCell(IContainer container, ProformaTemplatePalette palette, Action<TextDescriptor> composeText)
    {
        container.Background(palette.TableHeaderBackground).PaddingVertical(6f).PaddingHorizontal(5f).AlignMiddle().Text(text =>
        {
            composeText(text);
            text.DefaultTextStyle(style => style.FontColor(palette.TableHeaderText));
        });
    }

    /// <summary>
    /// Alignment is applied after the padding, so right-aligned text sits inside the 5-point side
    /// padding.
    /// </summary>
    private static void ComposeLineItemBodyCell(IContainer container, string background, string borderColor, Action<TextDescriptor> composeText, bool alignRight = false)
    {
        var cell = container.Background(background).BorderBottom(1).BorderColor(borderColor).PaddingVertical(5f).PaddingHorizontal(5f).AlignMiddle();
        if (alignRight)
        {
            cell = cell.AlignRight();
        }

        cell.Text(composeText);
    }

    /// <summary>
    /// Tax header cell on the accent background with 7-point semi-bold text. It is right-aligned
    /// for amount columns.
    /// </summary>
    private static void HeaderTaxCell(IContainer cell, ProformaTemplatePalette palette, string title, bool alignRight = false)
    {
        var container = cell.Background(palette.AccentBackground).PaddingVertical(4f).PaddingHorizontal(4f);
        if (alignRight)
        {
            container = container.AlignRight();
        }

        container.Text(title).FontSize(7f).SemiBold();
    }

    /// <summary>
    /// Tax body cell with no border or background. Right-aligned for amounts, left-aligned for the
    /// HSN code.
    /// </summary>
    private static void BodyTaxCell(IContainer cell, string value, bool alignRight = false)
    {
        var container = cell.PaddingVertical(4f).PaddingHorizontal(4f);
        if (alignRight)
        {
            container = container.AlignRight();
        }

        container.Text(value).FontSize(MutedCaptionSize);
    }

    /// <summary>
    /// Adds one label cell and one value cell, which is one full row of the two-column meta table.
    /// An empty value still produces a row with a blank cell.
    /// </summary>
    private static void AddMetaRow(TableDescriptor table, string label, string value, ProformaTemplatePalette palette)
    {
        table.Cell().BorderBottom(0.75f).BorderColor(palette.Border).PaddingVertical(3f).PaddingRight(4f).Text(label).FontSize(MutedCaptionSize)
            .SemiBold().FontColor(palette.MutedText);
        table.Cell().BorderBottom(0.75f).BorderColor(palette.Border).PaddingVertical(3f).Text(value).FontSize(8.5f);
    }

    /// <summary>
    /// Label on the left in muted text, amount in a fixed 100-point right-aligned slot, so amounts
    /// line up down the column.
    /// </summary>
    private static void AddTotalRow(ColumnDescriptor column, string label, decimal value, string currency, ProformaTemplatePalette palette)
    {
        column.Item().Row(row =>
        {
            row.RelativeItem().Text(label).FontSize(8f).FontColor(palette.MutedText);
            row.ConstantItem(100f).AlignRight().Text(AmountInWords.FormatAmount(value, currency)).FontSize(8.5f);
        });
    }

    /// <summary>
    /// One column item per line, in order. An empty list adds nothing.
    /// </summary>
    private static void ComposeAddressBlock(ColumnDescriptor column, IReadOnlyList<string> lines, string color, float fontSize)
    {
        foreach (var line in lines)
        {
            column.Item().Text(line).FontSize(fontSize).FontColor(color).LineHeight(1.3f);
        }
    }

    /// <summary>
    /// Writes the value as one span at the given size, made semi-bold only when asked.
    /// </summary>
    private static void ComposeSingleLineText(TextDescriptor text, string value, float fontSize, bool semiBold = false)
    {
        var span = text.Span(value).FontSize(fontSize);
        if (semiBold)
        {
            span.SemiBold();
        }
    }
}
