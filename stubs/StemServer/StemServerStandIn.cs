// Stands in for the product's own GPU separation server (see the protocol at
// the top of src/StemCellResearch.Models/StemServer.cs), which is not in this
// repository. The real server only accepts the license keys it issued; this
// stand-in issued none, so it refuses every key on every request, whatever it
// is. It listens on 127.0.0.1 only and is started by the tests.
using System.Net;
using System.Text;

namespace StemCellResearch.Stubs;

/// <summary>
/// Ignores mode and event sync; NAudio's WasapiOut uses them to open the device.
/// </summary>
public sealed class StemServerStandIn : LoopbackServer
{
    protected override async Task Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        // The request body is read and dropped, as the server does before it answers.
        await request.InputStream.CopyToAsync(Stream.Null);
        var auth = request.Headers["Authorization"];
        var body = Encoding.UTF8.GetBytes(auth is null || !auth.StartsWith("Bearer ")
            ? "{\"error\":\"A license key is required.\"}"
            : "{\"error\":\"This license key was not issued by this server.\"}");
        response.StatusCode = 401;
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(body);
    }
}
