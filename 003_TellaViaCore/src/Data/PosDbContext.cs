using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using TellaVia.Core.Data.Entities;

namespace TellaVia.Core.Data;

/// <summary>The till's local database.</summary>
public sealed class PosDbContext : DbContext
{
    public DbSet<Store> Stores => Set<Store>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<PosUser> PosUsers => Set<PosUser>();
    public DbSet<CashierBox> CashierBoxes => Set<CashierBox>();
    public DbSet<PosExpense> PosExpenses => Set<PosExpense>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();
    public DbSet<TemplateInvoice> TemplateInvoices => Set<TemplateInvoice>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Printer> Printers => Set<Printer>();
    public DbSet<PosTask> PosTasks => Set<PosTask>();
    public DbSet<DeviceEgs> DeviceEgs => Set<DeviceEgs>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<ProductUnit> ProductUnits => Set<ProductUnit>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<DeviceSetting> DeviceSettings => Set<DeviceSetting>();
    public DbSet<HeldCart> HeldCarts => Set<HeldCart>();

    /// <summary>A value this device keeps about itself, or null when it has none.</summary>
    public string? Setting(string key) => DeviceSettings.AsNoTracking().FirstOrDefault(s => s.Key == key)?.Value;

    /// <summary>Sets a device value; saved with the next SaveChanges.</summary>
    public void SetSetting(string key, string value)
    {
        if (DeviceSettings.Find(key) is { } setting) setting.Value = value;
        else DeviceSettings.Add(new DeviceSetting { Key = key, Value = value });
    }

    /// <summary>
    /// The schema ships as hand-written migrations without a model snapshot, so EF cannot
    /// compare the model with them; the tests, which migrate and use a fresh database, keep the
    /// two in step instead.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options
        .UseSqlite(new SqliteConnectionStringBuilder { DataSource = PosDatabase.FilePath }.ToString())
        .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
}
