// Stand-in: starts, on 127.0.0.1, the servers ALLETIA talks to and that cannot be had here
// (the IPTV provider, the TV app's relay, the sync relay), and prints their addresses.
namespace StandIns;

static class Program
{
    static void Main(string[] args)
    {
        var sync = new SyncRelay();
        Console.WriteLine("Sync relay:  " + sync.Start());
        Console.WriteLine("Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }
}
