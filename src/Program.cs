/*
 * Hosts the web app on the URL given as the first argument, or on port 8080 of localhost without
 * one, until Enter is pressed in the console.
 */
using System;
using Nancy.Hosting.Self;

namespace CyneVan
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = new Uri(args.Length > 0 ? args[0] : "http://localhost:8080/");
            using (var host = new NancyHost(new Bootstrapper(), url))
            {
                host.Start();
                Console.WriteLine("Listening on " + url + ", press Enter to stop");
                Console.ReadLine();
                host.Stop();
            }
        }
    }
}
