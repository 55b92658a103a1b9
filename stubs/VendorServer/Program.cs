// Stand-in for the vendor's servers: answers the server-time API with its own UTC clock. Started by
// stubs/testnet.sh, which gives it its HTTPS addresses (--urls) and certificate (Kestrel settings).
WebApplication app = WebApplication.Create(args);
app.MapGet("/api/server-time", () => new { status = "success", type = "server-time", data = new { datetime = DateTime.UtcNow } });
app.Run();
