// Stand-in for the TrotiNet proxy library, which no registry serves: only what ManagedProxy
// calls. HttpClient forwards each connection's one request.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TrotiNet
{
	public class HttpSocket(Socket socket) : NetworkStream(socket, true);

	public class HttpRequestLine
	{
		public string URI;
	}

	public class HttpHeaders
	{
		public Dictionary<string, string> Headers = new();
	}

	public class ProxyLogic(HttpSocket clientSocket)
	{
		static HttpClient Client = new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All });
		HttpResponseMessage Response;
		protected HttpRequestLine RequestLine = new();
		protected HttpHeaders ResponseHeaders = new();
		protected Stream ResponseStream;

		protected virtual void OnReceiveRequest()
		{
		}

		protected virtual void OnReceiveResponse()
		{
			SendResponse(ResponseStream);
		}

		protected void ChangeRequestURI(string uri)
		{
			RequestLine.URI = uri;
		}

		// A rewritten body has another length, so it ends where the connection closes.
		protected void SendResponse(Stream body)
		{
			StringBuilder head = new($"HTTP/1.1 {(int)Response.StatusCode} {Response.ReasonPhrase}\r\n");
			foreach (var header in ResponseHeaders.Headers)
			{
				if (header.Key is not ("content-length" or "transfer-encoding"))
				{
					head.Append($"{header.Key}: {header.Value}\r\n");
				}
			}
			clientSocket.Write(Encoding.ASCII.GetBytes(head + "\r\n"));
			body.CopyTo(clientSocket);
		}

		public void Run()
		{
			using (clientSocket)
			{
				StreamReader reader = new(clientSocket);
				string[] words = reader.ReadLine().Split(' ');
				RequestLine.URI = words[1];
				// Request headers and any body are skipped and never sent on in this stub, unlike
				// TrotiNet, which forwards them.
				while (reader.ReadLine() != "")
				{
				}
				OnReceiveRequest();
				using (Response = Client.Send(new HttpRequestMessage(new HttpMethod(words[0]), RequestLine.URI)))
				{
					foreach (var header in Response.Headers.Concat(Response.Content.Headers))
					{
						ResponseHeaders.Headers[header.Key.ToLower()] = string.Join(", ", header.Value);
					}
					ResponseStream = Response.Content.ReadAsStream();
					OnReceiveResponse();
				}
			}
		}
	}

	public class TcpServer(int localPort, bool bUseIPv6)
	{
		TcpListener Listener = new(bUseIPv6 ? IPAddress.IPv6Loopback : IPAddress.Loopback, localPort);
		public ManualResetEvent InitListenFinished = new(false);
		public Exception InitListenException;

		// An error ends its task alone: the listener's once Stop closes it, or one connection's.
		public void Start(Func<HttpSocket, ProxyLogic> createProxy)
		{
			Task.Run(() =>
			{
				try
				{
					Listener.Start();
				}
				catch (Exception e)
				{
					InitListenException = e;
				}
				InitListenFinished.Set();
				while (true)
				{
					Task.Factory.StartNew(createProxy(new HttpSocket(Listener.AcceptSocket())).Run, TaskCreationOptions.LongRunning);
				}
			});
		}

		public void Stop()
		{
			Listener.Stop();
		}
	}
}
