/*
 * Immutable customer data: identity, billing address and optional shipping address, tax
 * identifiers, contact details and a tax-exempt flag.
 */
using System;

namespace ProformaGenerator.Core.Models;

public sealed record Customer(
    Guid Id,
    string Name,
    Address BillingAddress,
    Address? ShippingAddress = null,
    string? GstNumber = null,
    string? PanNumber = null,
    string? PhoneNumber = null,
    string? Email = null,
    bool IsTaxExempt = false
);
