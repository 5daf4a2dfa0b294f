// Stand-in for the Settings gRPC server: starts the in-memory services where --urls says.
using Microsoft.AspNetCore.Server.Kestrel.Core;
using ProtoBuf.Grpc.Server;

Settings.Server.SettingsServer.Create(args).Run();

namespace Settings.Server
{
    public static class SettingsServer
    {
        /// <summary>
        /// Builds the stand-in server; its Program and the tests both start it through here.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Plain-text gRPC needs HTTP/2 only endpoints.
            builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(e => e.Protocols = HttpProtocols.Http2));
            builder.Services.AddCodeFirstGrpc();
            builder.Services.AddSingleton<SettingsService>();
            var app = builder.Build();
            app.MapGrpcService<SettingsService>();
            return app;
        }
    }
}
