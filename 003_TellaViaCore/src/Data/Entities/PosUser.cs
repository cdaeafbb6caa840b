namespace TellaVia.Core.Data.Entities;

/// <summary>A store user who may sign in on this till.</summary>
public sealed class PosUser
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The platform token of the signed-in user; null for users only synced.</summary>
    public string? ApiToken { get; set; }
    public string? PinHash { get; set; }
    public string? PatternHash { get; set; }
}
