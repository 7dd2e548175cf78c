// Stand-in of Xamarin.Essentials (not served here): only Launcher, the one member the shared code calls.
// A phone hands the URI (tel:, mailto:, whatsapp://...) to another app; here it is written to the log.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task<bool> TryOpenAsync(string uri)
        {
            Console.WriteLine("Launcher: open " + uri);
            return Task.FromResult(true);
        }
    }
}
