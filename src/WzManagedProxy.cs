using TrotiNet;

namespace ManagedProxy
{
	public class WzManagedProxy
	{

		static bool bUseIPv6 = false;
		static TcpServer Server;


		public static void OnRequestAdd(OnReceiveRequestDataDelegate OnReceiveRequestDelegate)
		{
			TransparentProxy.OnReceiveRequestDelegate = OnReceiveRequestDelegate;
		}

		public static void OnResponseAdd(OnReceiveResponseDataDelegate OnReceiveResponseDelegate)
		{
			TransparentProxy.OnReceiveResponseDelegate = OnReceiveResponseDelegate;
		}

		public static void Start(int port)
		{
			Server = new TcpServer(port, bUseIPv6);
			Server.Start(TransparentProxy.CreateProxy);
			Server.InitListenFinished.WaitOne();
			// Rethrows a listen failure, such as a port already in use, to the caller.
			if (Server.InitListenException != null)
			{
				throw Server.InitListenException;
			}

			// Blocks the calling thread forever so the listener keeps running; only Stop from
			// another thread ends serving.
			while (true)
			{
				System.Threading.Thread.Sleep(1000);
			}
		}

		public static void Stop()
		{
			if (Server != null)
			{
				Server.Stop();
			}
		}

	}
}
