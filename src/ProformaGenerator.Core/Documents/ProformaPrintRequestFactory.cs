/*
 * Builds a print request by indexing products by item code, ignoring case; codes that differ only
 * in case make ToDictionary throw.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Documents;

public static class ProformaPrintRequestFactory
{
    public static ProformaPrintRequest Create(
        ProformaInvoice invoice,
        IEnumerable<Product> products,
        ProformaPrintOptions options)
    {
        var productsByCode = products.ToDictionary(
            product => product.ItemCode,
            StringComparer.OrdinalIgnoreCase);

        return new ProformaPrintRequest(invoice, productsByCode, options);
    }
}
