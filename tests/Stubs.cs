using Microsoft.AspNetCore.Builder;

namespace TellaVia.Tests;

/// <summary>Runs a stand-in server in this process, on a free port of this machine.</summary>
internal sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Stub(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    public static async Task<Stub> StartAsync(Func<string[], WebApplication> build)
    {
        var app = build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new Stub(app);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
