// Stands in for the game's servers: builds the web host and maps each service's routes by host.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace StubServer
{
    public static class Server
    {
        /// <summary>The data set (plain text files) the routes compute their answers from.</summary>
        public static string DataDir = Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>Where a service keeps what the game sent: a file under the data folder.</summary>
        public static string StateFile(string name)
        {
            var dir = Path.Combine(DataDir, "state");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>Starts the server on 127.0.0.1 (port 0 picks a free one); Url gives the address.</summary>
        public static WebApplication Start(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.Urls.Add($"http://127.0.0.1:{port}");
            // Each service's routes: app.MapGet(path, handler).RequireHost(host).
            Music.Map(app);
            WorldFeeds.Map(app);
            Traffic.Map(app);
            Backend.Map(app);
            Login.Map(app);
            Guides.Map(app);
            Meta.Map(app);
            Outside.Map(app);
            Tiles.Map(app);
            Overture.Map(app);
            Register.Map(app);
            Social.Map(app);
            Progress.Map(app);
            Feeds.Map(app);
            Syderex.Map(app);
            app.Start();
            Console.WriteLine("stub server on " + Url(app));
            return app;
        }

        public static string Url(WebApplication app) =>
            app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
    }
}
