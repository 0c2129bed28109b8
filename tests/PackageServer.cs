using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CodeWithMeDownloader.Tests
{
  /// <summary>
  /// Serves packages on 127.0.0.1 and counts the requests. A name containing "nolength" is sent
  /// chunked, without Content-Length; an unknown name is a 404.
  /// </summary>
  public sealed class PackageServer : IDisposable
  {
    private readonly HttpListener _listener = new HttpListener();
    private readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();
    private readonly string _prefix;
    private int _requests;

    public PackageServer()
    {
      // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind that
      // port.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      _prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
      probe.Stop();
      _listener.Prefixes.Add(_prefix);
      _listener.Start();
      Task.Run(Serve);
    }

    public int Requests => _requests;

    /// <summary>
    /// Returns the URL that serves the data under the name.
    /// </summary>
    public string Add(string name, byte[] data)
    {
      _files["/" + name] = data;
      return _prefix + name;
    }

    private async Task Serve()
    {
      while (true)
      {
        HttpListenerContext context;
        try
        {
          // Close in Dispose makes this throw, which ends the loop.
          context = await _listener.GetContextAsync();
        }
        catch (Exception)
        {
          return;
        }

        // Counted before the lookup, so 404 replies count as requests too.
        Interlocked.Increment(ref _requests);
        var path = context.Request.Url.AbsolutePath;
        if (_files.TryGetValue(path, out var data))
        {
          // Chunked replies carry no Content-Length header.
          if (path.Contains("nolength"))
            context.Response.SendChunked = true;
          else
            context.Response.ContentLength64 = data.Length;
          await context.Response.OutputStream.WriteAsync(data, 0, data.Length);
        }
        else
        {
          context.Response.StatusCode = 404;
        }
        // Ends the response; a 404 goes out with an empty body.
        context.Response.Close();
      }
    }

    public void Dispose()
    {
      _listener.Close();
    }
  }
}
