// Stand-in for the Sharpcaster NuGet package (not served here): finding receivers. There is no
// mDNS search; the receivers are the ones named in the environment variable
// CAST_RECEIVERS=Name@host:port;Name@host:port, and none when it is unset.
namespace Sharpcaster
{
    using Sharpcaster.Models;

    public class ChromecastLocator
    {
        public Task<IEnumerable<ChromecastReceiver>> FindReceiversAsync(string? networkInterface, CancellationToken? cancel, TimeSpan timeout) =>
            Task.FromResult<IEnumerable<ChromecastReceiver>>(
                (Environment.GetEnvironmentVariable("CAST_RECEIVERS") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s =>
                {
                    var at = s.LastIndexOf('@');
                    var uri = new Uri("http://" + s[(at + 1)..]);
                    return new ChromecastReceiver { Name = s[..at], DeviceUri = uri, Port = uri.Port };
                })
                .ToList());
    }
}

// Imported by the program, with none of their types in use.
namespace Sharpcaster.Interfaces { }
namespace Sharpcaster.Models.ChromecastStatus { }
namespace Sharpcaster.Models.Chromecast { }
