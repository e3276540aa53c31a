// The base of the test stand-ins for outside services: an HTTP server on a
// free port of 127.0.0.1 only, answering each request on its own task.
using System.Net;
using System.Net.Sockets;

namespace StemCellResearch.Stubs;

public abstract class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string Url { get; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try { await Answer(context.Request, context.Response); }
                catch { context.Response.StatusCode = 500; }
                context.Response.Close();
            });
        }
    }

    protected abstract Task Answer(HttpListenerRequest request, HttpListenerResponse response);

    public virtual void Dispose() => _listener.Close();
}
