using CompanionCloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Companion.Tests;

/// <summary>The cloud stand-in's routes on an in-process test server.</summary>
internal sealed class CloudHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private CloudHost(WebApplication app) => _app = app;

    public static async Task<CloudHost> StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddCloud();
        var app = builder.Build();
        CloudStub.Map(app);
        await app.StartAsync();
        return new CloudHost(app);
    }

    /// <summary>
    /// Each read creates a new handler bound to the same test server, so requests never open a real
    /// socket.
    /// </summary>
    public HttpMessageHandler Handler => _app.GetTestServer().CreateHandler();
    public CloudState State => _app.Services.GetRequiredService<CloudState>();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
