using Microsoft.AspNetCore.Builder;
using TellaVia.Core.Api;
using TellaVia.Stubs.PlatformApi;

namespace TellaVia.Tests;

/// <summary>Runs a stand-in server in this process, on a free port of this machine.</summary>
internal sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Stub(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    public static async Task<Stub> StartAsync(Func<string[], WebApplication> build, string url = "http://127.0.0.1:0")
    {
        var app = build(["--urls", url]);
        await app.StartAsync();
        return new Stub(app);
    }

    /// <summary>The platform stand-in, where the till's settings point, with the seed's data.</summary>
    public static Task<Stub> PlatformAsync() => StartAsync(Platform.Build, AlvirelApi.BaseUrl);

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
