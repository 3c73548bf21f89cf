extern alias standin;

using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Tuner.Services;
using Tuner.Services.Api;
using Plane = standin::ControlPlane.Plane;

namespace Tuner.Tests.ControlPlane;

/// <summary>
/// The control-plane stand-in (stubs/ControlPlane) started in this process on a free loopback
/// port, and the radio's own classes joined as the program joins them: FrequencyApiClient over a
/// JsonSettingsStore in a temporary folder, HttpFrequencyService over that client.
/// </summary>
internal sealed class StandIn : IAsyncDisposable
{
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    private readonly WebApplication _app;
    private readonly List<string> _folders = [];
    private readonly List<IDisposable> _clients = [];
    private readonly List<HttpFrequencyService> _services = [];

    public StandIn()
    {
        _app = standin::ControlPlane.Program.Start("http://127.0.0.1:0");
        Url = _app.Urls.Single();
        Plane = _app.Services.GetRequiredService<Plane>();
    }

    public string Url { get; }
    public Plane Plane { get; }

    /// <summary>A fresh install's settings, pointed at <paramref name="url"/> (the stand-in by default).</summary>
    public JsonSettingsStore Settings(string? url = null)
    {
        var folder = Path.Combine(Path.GetTempPath(), "tuner-cp-" + Guid.NewGuid().ToString("N"));
        _folders.Add(folder);
        var settings = new JsonSettingsStore(folder);
        settings.Current.ControlPlaneUrl = url ?? Url;
        return settings;
    }

    public FrequencyApiClient Api(JsonSettingsStore settings)
    {
        var api = new FrequencyApiClient(settings);
        _clients.Add(api);
        return api;
    }

    /// <summary>Signs in by emailed code, as LoginWindow does; a new address signs up with a
    /// callsign made from it.</summary>
    public async Task<FrequencyApiClient> SignedInAsync(string email, JsonSettingsStore? settings = null)
    {
        var api = Api(settings ?? Settings());
        await api.RequestCodeAsync(email);
        await api.VerifyCodeAsync(email, Plane.LastCode(email)!, email.Split('@')[0].ToUpperInvariant(), email);
        return api;
    }

    public HttpFrequencyService Radio(FrequencyApiClient api)
    {
        var service = new HttpFrequencyService(api);
        _services.Add(service);
        return service;
    }

    /// <summary>Waits until the stand-in holds as many realtime sockets subscribed to
    /// <paramref name="frequencyId"/>.</summary>
    public Task RealtimeSubscribedAsync(string frequencyId, int sockets = 1) =>
        UntilAsync(() => Plane.Hub.Where(c => c.SignalFrequencyId is null && c.Subscribed(frequencyId)).Count >= sockets);

    public static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("the stand-in never got there");
            await Task.Delay(20);
        }
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        // A service disposes its client as well.
        foreach (var service in _services) await service.DisposeAsync();
        foreach (var client in _clients) client.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        foreach (var folder in _folders)
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
