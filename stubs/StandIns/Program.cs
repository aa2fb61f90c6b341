// Command line of the stand-ins for the SambaPOS Messaging Server and the ordering cloud: not the real servers.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string samba = "http://localhost:9000/", cloud = "http://localhost:9100/", tables = string.Empty, orders = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null || !new[] { "--samba", "--cloud", "--tables", "--orders" }.Contains(args[i]))
                {
                    Console.Error.WriteLine("usage: StandIns.exe [--samba http://localhost:9000/] [--cloud http://localhost:9100/] [--tables \"Table 1,Table 2\"] [--orders FILE]");
                    return 2;
                }
                if (args[i] == "--samba") samba = value;
                else if (args[i] == "--cloud") cloud = value;
                else if (args[i] == "--tables") tables = value;
                else orders = value;
            }
            var server = new StandInServer(samba, cloud, tables.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0), Console.Out);
            if (orders != null)
                foreach (var order in JArray.Parse(File.ReadAllText(orders)).OfType<JObject>())
                    server.AddCloudOrder(order);
            server.Start();
            Console.WriteLine("SambaPOS stand-in on " + samba + ", cloud stand-in on " + cloud);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
