using System.Text;
using TrotiNet;
using System.IO;
using System.Text.RegularExpressions;

namespace ManagedProxy
{
	class TransparentProxy : ProxyLogic
	{
		/// <summary>
		/// Captures the name after "charset=", quoted or not.
		/// </summary>
		static Regex charset_regex = new Regex("charset=\"?([\\w-]*)",RegexOptions.Compiled);

		public static OnReceiveRequestDataDelegate OnReceiveRequestDelegate = null;
		public static OnReceiveResponseDataDelegate OnReceiveResponseDelegate = null;


		public TransparentProxy(HttpSocket clientSocket)
			: base(clientSocket)
		{
			
		}

		public static TransparentProxy CreateProxy(HttpSocket clientSocket)
		{
			return new TransparentProxy(clientSocket);
		}

		static byte[] ReadEverything(Stream input)
		{
			// Copies the stream in 16 KB chunks until Read returns zero.
			byte[] buffer = new byte[16 * 1024];
			using (MemoryStream ms = new MemoryStream())
			{
				int read;
				while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
				{
					ms.Write(buffer, 0, read);
				}
				return ms.ToArray();
			}
		}

		private Encoding GetFileEncoding(byte[] content) {
			string charset = null;
			if (ResponseHeaders.Headers.ContainsKey("content-type")) {
				string value = ResponseHeaders.Headers["content-type"];
				var match = charset_regex.Match(value);
				if (match.Success) {
					charset = match.Groups[1].Value;
				}
			}

			if (charset == null) {
				return null;
			}

			// An unknown charset name makes GetEncoding throw; that case returns null like a
			// missing charset.
			try {
				return Encoding.GetEncoding(charset);
			}
			catch {
			}
			return null;
		}


		protected override void OnReceiveRequest()
		{
			// The builder holds the original URI so the callback can read and overwrite it in
			// place.
			StringBuilder url = new StringBuilder();
			url.Append(RequestLine.URI);
			bool close = false;

			if (OnReceiveRequestDelegate != null)
			{
				OnReceiveRequestDelegate(url, ref close);

				// The callback sets close to true to ask for a rewrite; the request goes to
				// whatever URL it left in the builder.
				if (close)
				{
					ChangeRequestURI(url.ToString());
				}
			}
		}

		protected override void OnReceiveResponse()
		{
			byte[] content = ReadEverything(ResponseStream);
			Encoding encoding = GetFileEncoding(content);

			// Only HTML of a known charset reaches the callback as text.
			if (OnReceiveResponseDelegate != null && encoding != null && ResponseHeaders.Headers["content-type"].Contains("text/html"))
			{
				StringBuilder html_code = new StringBuilder(encoding.GetString(content));
				bool close = false;
				Uri uri = new Uri(RequestLine.URI);
				OnReceiveResponseDelegate(new StringBuilder(uri.Authority), new StringBuilder(uri.PathAndQuery), html_code, ref close);

				// As for requests, close = true asks for the HTML left in the builder.
				if (close)
				{
					content = encoding.GetBytes(html_code.ToString());
				}
			}
			SendResponse(new MemoryStream(content));
		}

	}
}
