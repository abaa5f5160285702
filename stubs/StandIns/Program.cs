// Stand-in: starts, on 127.0.0.1, the servers ALLETIA talks to and that cannot be had here
// (the IPTV provider, the TV app's relay, the sync relay), and prints their addresses.
namespace StandIns;

static class Program
{
    static void Main(string[] args)
    {
        var sync = new SyncRelay();
        var syncUrl = sync.Start();
        Console.WriteLine("Sync relay:  " + syncUrl);
        var provider = new Provider(Path.Combine(AppContext.BaseDirectory, "data"));
        var providerUrl = provider.Start();
        Console.WriteLine("Provider:    " + providerUrl + $"  (Xtream Codes, gebruiker {provider.User}, wachtwoord {provider.Pass})");
        // The program always finds the TV on port 8642; pair with host 127.0.0.1.
        var tv = new TvRelay(Path.Combine(AppContext.BaseDirectory, "data"), providerUrl, syncUrl);
        Console.WriteLine("TV relay:    " + tv.Start(8642) + "  (Enter = Koppelen op de tv, n = weigeren, pin 1234 / pin = pincode aan / uit)");
        new Thread(() => { while (Console.ReadLine() is { } line) tv.Press(line); }) { IsBackground = true }.Start();
        Console.WriteLine("Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }
}
