using System.Text.Json;
using TellaVia.Core.Data.Entities;

namespace TellaVia.Core.Api;

/// <summary>A signed-in user, the API token issued to this device and the branch the device serves.</summary>
public sealed record SignIn(string Token, PosUser User, long BranchId);

/// <summary>Sync group 1: the store, its branches and users, template settings, printers and kitchen settings.</summary>
public sealed record StoreGroup(Store Store, List<Branch> Branches, List<PosUser> Users,
    List<TemplateInvoice> Templates, List<Printer> Printers, JsonElement Kitchen);

/// <summary>Sync group 2: the catalogue.</summary>
public sealed record CatalogueGroup(List<Category> Categories, List<Product> Products, List<ProductUnit> Units);

/// <summary>Sync group 3: the store's customers.</summary>
public sealed record CustomerGroup(List<Customer> Customers);

/// <summary>A shift as the platform numbers it; Adopted when it was already open there.</summary>
public sealed record PlatformShift(long Id, bool Adopted);

/// <summary>An uploaded invoice as the platform knows it: its key and the number it gave.</summary>
public sealed record PlatformInvoice(string Key, string Number);

/// <summary>A coupon the platform accepted for a sale amount, and what it takes off.</summary>
public sealed record PlatformCoupon(string Code, decimal Amount);

/// <summary>A customer's points and the store's rule for redeeming them.</summary>
/// <param name="PointValue">What one point takes off.</param>
/// <param name="MaxShare">The share of a sale points may pay, 0 to 1.</param>
public sealed record PlatformLoyalty(int Points, int MinRedeem, decimal PointValue, decimal MaxShare);
