// Stand-in for a field device (gateway, modem, unit) that NETCO CS reaches through a
// `sockettcp:ip=127.0.0.1,port=N` media. It listens on 127.0.0.1 and serves each client
// on its own thread. Transparent protocol: it sends back every byte it receives.
// With --nms it speaks NMS (norvinia_nmsg1p2) instead: frames STX | LEN | CONTENT | CRC, see Nms.cs.
//
//   dotnet Device.dll --port <N> [--silent] [--nms "<id>=<hex>;<id>[]=<row>,<row>;..."]
//   (--silent: accepts and never answers; --nms: the device's value table, "[]" marks an array)
using System.Net;
using System.Net.Sockets;

namespace Stubs.Device;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 0;
        bool silent = false;
        Nms nms = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--silent") silent = true;
            else if (args[i] == "--nms" && i + 1 < args.Length) nms = new Nms(args[++i]);
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("device listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port
            + (silent ? " (silent)" : nms != null ? " (nms)" : " (echo)"));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, silent, nms)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client, bool silent, Nms nms)
    {
        using (client)
        {
            NetworkStream s = client.GetStream();
            var buf = new byte[4096];
            var rx = new List<byte>();
            int n;
            try
            {
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    if (silent) continue;
                    if (nms == null) { s.Write(buf, 0, n); continue; }
                    rx.AddRange(buf.Take(n));
                    byte[] answer = nms.Handle(rx);
                    if (answer.Length > 0) s.Write(answer, 0, answer.Length);
                }
            }
            catch (IOException) { }
        }
    }
}
