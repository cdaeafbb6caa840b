using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Api;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sync;

namespace TellaVia.Core.Auth;

/// <summary>Why a sign-in failed, or that it did not.</summary>
public sealed record SignInResult(bool Ok, string? Error);

/// <summary>
/// Who is signed in on this till. A session lasts while the App runs: each start begins signed
/// out, and the user signs in with e-mail and password through the platform, or with the PIN
/// they set up on this till.
/// </summary>
public static class Session
{
    private static long? _userId;

    /// <summary>The signed-in user's id; 0 while nobody is signed in.</summary>
    public static long UserId => _userId ?? 0;

    /// <summary>The signed-in user as stored now, or null while nobody is signed in.</summary>
    public static PosUser? Current()
    {
        if (_userId is not { } id) return null;
        using var db = PosDatabase.Open();
        return db.PosUsers.AsNoTracking().FirstOrDefault(u => u.Id == id);
    }

    /// <summary>
    /// Signs in through the platform. On success the user and its API token are stored and the
    /// device is bound to the user's store and branch; on failure nothing changes.
    /// </summary>
    public static async Task<SignInResult> SignInAsync(string email, string password)
    {
        using var api = new AlvirelApi();
        var result = await api.SignInAsync(email.Trim(), password, PairingService.Fingerprint()).ConfigureAwait(false);
        if (!result.Ok || result.Data is not { } signIn) return new SignInResult(false, result.BestError);

        using var db = PosDatabase.Open();
        var user = db.PosUsers.Find(signIn.User.Id);
        if (user is null) db.PosUsers.Add(user = new PosUser { Id = signIn.User.Id });
        user.StoreId = signIn.User.StoreId;
        user.Name = signIn.User.Name;
        user.ApiToken = signIn.Token;
        DeviceScope.Bind(db, signIn.User.StoreId, signIn.BranchId);
        db.SaveChanges();
        _userId = user.Id;
        return new SignInResult(true, null);
    }

    /// <summary>Signs in a user of this till by the PIN they set up here.</summary>
    public static bool SignInWithPin(long userId, string pin)
    {
        using var db = PosDatabase.Open();
        var user = db.PosUsers.AsNoTracking().FirstOrDefault(u => u.Id == userId);
        if (user?.PinHash is not { Length: > 0 } stored || !PinMatches(pin, stored)) return false;
        _userId = user.Id;
        return true;
    }

    /// <summary>Sets the signed-in user's PIN for quick sign-in on this till.</summary>
    public static void SetPin(string pin)
    {
        using var db = PosDatabase.Open();
        var user = db.PosUsers.Find(UserId) ?? throw new InvalidOperationException("Nobody is signed in.");
        var salt = RandomNumberGenerator.GetBytes(16);
        user.PinHash = Convert.ToBase64String(salt) + "." + Convert.ToBase64String(Hash(pin, salt));
        db.SaveChanges();
    }

    public static void SignOut() => _userId = null;

    private static bool PinMatches(string pin, string stored)
    {
        var parts = stored.Split('.');
        return parts.Length == 2
            && CryptographicOperations.FixedTimeEquals(Hash(pin, Convert.FromBase64String(parts[0])),
                Convert.FromBase64String(parts[1]));
    }

    /// <summary>PBKDF2: a short PIN still costs a guesser real work per try.</summary>
    private static byte[] Hash(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
