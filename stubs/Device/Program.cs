// Stand-in for a field device (gateway, modem, unit) that NETCO CS reaches through a
// `sockettcp:ip=127.0.0.1,port=N` media. It listens on 127.0.0.1 and serves each client
// on its own thread. Transparent protocol: it sends back every byte it receives.
//
//   dotnet Device.dll --port <N> [--silent]      (--silent: accepts and never answers)
using System.Net;
using System.Net.Sockets;

namespace Stubs.Device;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 0;
        bool silent = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--silent") silent = true;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("device listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + (silent ? " (silent)" : " (echo)"));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, silent)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client, bool silent)
    {
        using (client)
        {
            NetworkStream s = client.GetStream();
            var buf = new byte[4096];
            int n;
            try
            {
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    if (!silent) s.Write(buf, 0, n);
                }
            }
            catch (IOException) { }
        }
    }
}
