// Stand-in plumbing shared by the three stand-in servers (Provider, TvRelay, SyncRelay): an HttpListener
// on 127.0.0.1 (on a free port when none is given) and the loop that hands each request to Handle.
using System.Net;

namespace StandIns;

public abstract class Server
{
    readonly HttpListener http = new();

    public virtual string Start(int port = 0)
    {
        if (port == 0)
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        }
        var url = $"http://127.0.0.1:{port}/";
        http.Prefixes.Add(url);
        http.Start();
        _ = Task.Run(Loop);
        return url;
    }

    public void Stop() { try { http.Stop(); http.Close(); } catch (ObjectDisposedException) { } }

    async Task Loop()
    {
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    protected abstract void Handle(HttpListenerContext ctx);
}
