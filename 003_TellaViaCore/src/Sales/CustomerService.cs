using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Api;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;

namespace TellaVia.Core.Sales;

/// <summary>A customer as a picker lists it.</summary>
public sealed class CustomerHit
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Phone { get; init; } = "";
    public decimal Balance { get; init; }
    public int Points { get; init; }
}

/// <summary>A quick-created customer, or why it was not created.</summary>
public sealed record CustomerCreated(bool Ok, CustomerHit? Customer, string? Error);

/// <summary>Finding the store's customers on the device and adding one through the platform.</summary>
public static class CustomerService
{
    /// <summary>Up to 20 customers whose name or phone holds the query (Latin letters in any case), by name.</summary>
    public static IReadOnlyList<CustomerHit> Search(string query, long storeId)
    {
        var pattern = PosDatabase.ContainsPattern(query);
        using var db = PosDatabase.Open();
        return db.Customers.AsNoTracking()
            .Where(c => c.StoreId == storeId
                && (EF.Functions.Like(c.Name, pattern, "\\") || EF.Functions.Like(c.Phone, pattern, "\\")))
            .OrderBy(c => c.Name)
            .Take(20)
            .AsEnumerable()
            .Select(Hit)
            .ToList();
    }

    /// <summary>Creates the customer on the platform and keeps the platform's row on the device.</summary>
    public static async Task<CustomerCreated> CreateAsync(AlvirelApi api, string name, string phone, long storeId)
    {
        var result = await api.CreateCustomerAsync(name, phone).ConfigureAwait(false);
        if (result.Data is not { } customer) return new CustomerCreated(false, null, result.BestError);
        customer.StoreId = storeId;
        using var db = PosDatabase.Open();
        if (db.Customers.Find(customer.Id) is { } known) db.Entry(known).CurrentValues.SetValues(customer);
        else db.Customers.Add(customer);
        db.SaveChanges();
        return new CustomerCreated(true, Hit(customer), null);
    }

    private static CustomerHit Hit(Customer c) =>
        new() { Id = c.Id, Name = c.Name, Phone = c.Phone, Balance = c.Balance, Points = c.Points };
}
