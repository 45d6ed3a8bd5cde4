// Stand-in for the cloud portal, which can't be had here: runs the in-memory portal on the prefix
// given as the first argument, on this machine by default.
using System;
using System.Threading;

namespace CloudPortal
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var portal = new Portal(args.Length > 0 ? args[0] : "http://127.0.0.1:8085/");
            portal.Start();
            Console.WriteLine("Cloud portal stand-in: accounts {0}, api {1}", portal.AccountsUrl, portal.ApiUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
