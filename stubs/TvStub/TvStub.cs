// A stand-in for TVs on the network, not a TV: one UDP endpoint on 127.0.0.1 answers M-SEARCH for
// each TV it hosts; each TV serves its description over HTTP on 127.0.0.2, 127.0.0.3, ...
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

public sealed class TvStub
{
    private static int lastAddress = 1;
    private readonly UdpClient udp;
    private readonly List<(string Id, TcpListener Http, int MaxAge, bool WithLocation)> tvs = new();

    public TvStub(string endpoint)
    {
        udp = new UdpClient(IPEndPoint.Parse(endpoint));
        new Thread(Answer) { IsBackground = true }.Start();
    }

    public string Endpoint => udp.Client.LocalEndPoint.ToString();

    /// <summary>Hosts a TV serving this description; returns its HTTP endpoint.</summary>
    public IPEndPoint AddTv(string description, int maxAge = 1800, bool withLocation = true)
    {
        var address = "127.0.0." + Interlocked.Increment(ref lastAddress);
        var http = new TcpListener(IPAddress.Parse(address), 0);
        http.Start();
        new Thread(() => Serve(http, Encoding.UTF8.GetBytes(description))) { IsBackground = true }.Start();
        lock (tvs) tvs.Add((Guid.NewGuid().ToString(), http, maxAge, withLocation));
        return (IPEndPoint)http.LocalEndpoint;
    }

    public void RemoveTv(IPEndPoint endpoint)
    {
        lock (tvs)
        {
            var tv = tvs.Find(t => t.Http.LocalEndpoint.Equals(endpoint));
            tvs.Remove(tv);
            tv.Http.Stop();
        }
    }

    private void Answer()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            var request = Encoding.ASCII.GetString(udp.Receive(ref from));
            // Here every TV is answered at once from this one endpoint, and ssdp:all gets only the
            // rootdevice reply. A real SSDP device answers from its own address after a random
            // delay of up to MX seconds.
            if (!request.StartsWith("M-SEARCH ") || !Regex.IsMatch(request, @"^ST:[ \t]*(upnp:rootdevice|ssdp:all)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                continue;
            lock (tvs)
            {
                foreach (var tv in tvs)
                {
                    var response = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age={tv.MaxAge}\r\n"
                        + (tv.WithLocation ? $"LOCATION: http://{tv.Http.LocalEndpoint}/description.xml\r\n" : "")
                        + $"ST: upnp:rootdevice\r\nUSN: uuid:{tv.Id}::upnp:rootdevice\r\n\r\n");
                    udp.Send(response, response.Length, from);
                }
            }
        }
    }

    private static void Serve(TcpListener http, byte[] body)
    {
        try
        {
            while (true)
            {
                using var client = http.AcceptTcpClient();
                var stream = client.GetStream();
                for (var reader = new StreamReader(stream); reader.ReadLine() is { Length: > 0 };)
                {
                }
                stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                stream.Write(body);
            }
        }
        catch (Exception)
        {
            // The TV was removed.
        }
    }

    /// <summary>Usage: TvStub host:port description.xml...; serves until stopped.</summary>
    public static void Main(string[] args)
    {
        var stub = new TvStub(args[0]);
        foreach (var file in args.Skip(1))
            Console.WriteLine($"TV at {stub.AddTv(File.ReadAllText(file))} serves {file}");
        Console.WriteLine($"Answering M-SEARCH on {stub.Endpoint}; Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }
}
