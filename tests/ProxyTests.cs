using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using ManagedProxy;
using Xunit;

public class ProxyTests
{
	// The origin answers with the path as HTML in the charset that the query names.
	static int Origin = Serve(port =>
	{
		HttpListener origin = new();
		origin.Prefixes.Add($"http://127.0.0.1:{port}/");
		origin.Start();
		while (true)
		{
			HttpListenerContext context = origin.GetContext();
			context.Response.ContentType = "text/html; charset=" + context.Request.QueryString["charset"];
			context.Response.Close(Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath), false);
		}
	});

	// Start blocks: it runs on its own thread until the port listens.
	static int Serve(Action<int> start)
	{
		// Port 0 makes the system pick a free port, which is then released so start can bind it.
		TcpListener free = new(IPAddress.Loopback, 0);
		free.Start();
		int port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		new Thread(() => start(port)) { IsBackground = true }.Start();
		// Returning only once the port listens keeps the first requests from being refused.
		while (!IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(listener => listener.Port == port))
		{
		}
		return port;
	}

	static int Proxy = Serve(WzManagedProxy.Start);

	static HttpClient Client = new(new HttpClientHandler { Proxy = new WebProxy("127.0.0.1", Proxy) });

	static string Get(string path)
	{
		return Encoding.UTF8.GetString(Client.GetByteArrayAsync($"http://127.0.0.1:{Origin}{path}").Result);
	}

	[Fact]
	public void RequestGoesToTheUrlLeftByACallbackThatSetsClose()
	{
		WzManagedProxy.OnRequestAdd((url, ref close) =>
		{
			url.Replace("old", "new");
			close = url.ToString().Contains("rewrite");
		});
		// Close stays false here, so the edited URL is not used and the origin sees /old.
		Assert.Equal("/old", Get("/old"));
		Assert.Equal("/rewrite/new", Get("/rewrite/old"));
	}

	[Fact]
	public void ResponseCallbackRewritesOnlyPagesOfAKnownCharset()
	{
		// A failed assert here fails Get.
		WzManagedProxy.OnResponseAdd((host, uri, html_code, ref close) =>
		{
			Assert.Equal($"127.0.0.1:{Origin} /page?charset=%22utf-8%22", $"{host} {uri}");
			html_code.Append('!');
			close = true;
		});
		// The callback's assert would fail on this URI, so an unknown charset must never reach the
		// callback.
		Assert.Equal("/page", Get("/page?charset=unknown"));
		Assert.Equal("/page!", Get("/page?charset=%22utf-8%22"));
	}

	[Fact]
	public void StartThrowsWhenThePortIsInUse()
	{
		// The origin already listens on this port.
		Assert.ThrowsAny<SocketException>(() => WzManagedProxy.Start(Origin));
	}

	[Fact]
	public void StopRefusesNewConnections()
	{
		int proxy = Serve(WzManagedProxy.Start);
		WzManagedProxy.Stop();
		Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", proxy));
	}
}
