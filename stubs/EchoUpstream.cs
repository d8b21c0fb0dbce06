// Stand-in for the gateway's upstream server, which can't be had here: it listens on
// 127.0.0.1:PORT and sends back every byte each connection sends, closing its side once the
// client half-closes. Run with: dotnet run stubs/EchoUpstream.cs -- PORT
using System.Net;
using System.Net.Sockets;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Echo upstream stand-in listening on {listener.LocalEndpoint}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = EchoAsync(client);
}

static async Task EchoAsync(TcpClient client)
{
    using (client)
    {
        try
        {
            var stream = client.GetStream();
            // CopyToAsync ends when the client half-closes; the echo side is then shut down too.
            await stream.CopyToAsync(stream);
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
        }
    }
}
