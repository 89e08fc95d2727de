// Replacement for Intuit's QuickBooks Online servers, run by hand: serves one app and one
// company on a loopback port until Enter is pressed.
using System;

namespace QuickBooksOnline
{
    internal static class Program
    {
        /// <summary>Usage: QuickBooksOnline.exe clientId clientSecret [realmId] [companyName]</summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: QuickBooksOnline.exe clientId clientSecret [realmId] [companyName]");
                return 2;
            }
            using (var server = new QuickBooksOnlineServer(args[0], args[1], args.Length > 2 ? args[2] : "1234567890", args.Length > 3 ? args[3] : "Sample Company"))
            {
                Console.WriteLine("Serving QuickBooks Online for realm " + server.RealmId + " at " + server.BaseUrl + "; press Enter to stop.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
