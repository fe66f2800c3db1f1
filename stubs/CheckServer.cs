// Stand-in for the internet check's server: a loopback HttpListener answering with Status.
using System.Net;
using System.Net.Sockets;

public class CheckServer : IWebRequestCreate
{
    public static int Status = 204, Requests;
    private static string url;

    public static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                Requests++;
                context.Response.StatusCode = Status;
                context.Response.Close();
            }
        });
        // Requests under this prefix reach the listener, not the internet.
        WebRequest.RegisterPrefix("https://www.gstatic.com/", new CheckServer());
    }

    public WebRequest Create(Uri uri) => WebRequest.CreateHttp(url);
}
