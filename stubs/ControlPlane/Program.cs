// A stand-in for the radio's control plane: the HTTP service (REST calls, the realtime socket and
// the signaling socket) that the Tuner client talks to, which lives outside this project. It holds
// its state in memory, seeded from seed.json beside it, answers only the calls the client makes,
// and serves no audio. Sign-in and deletion codes are "emailed" by writing them to the console.
//
//   dotnet run --project stubs/ControlPlane --urls http://127.0.0.1:5080
//
// and point the radio at it with "ControlPlaneUrl": "http://127.0.0.1:5080" in its settings.json.

using System.Text.Json.Serialization;

namespace ControlPlane;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Starts the stand-in in this process on <paramref name="url"/> (port 0 picks a free
    /// one; <c>app.Urls</c> then names it). Its state is <c>app.Services.GetRequiredService&lt;Plane&gt;()</c>.</summary>
    public static WebApplication Start(string url)
    {
        var app = Build([]);
        app.Urls.Clear();
        app.Urls.Add(url);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
        builder.Services.AddSingleton(_ => new Plane(Seed.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"))));

        var app = builder.Build();
        app.UseWebSockets();
        Endpoints.Map(app);
        return app;
    }
}
