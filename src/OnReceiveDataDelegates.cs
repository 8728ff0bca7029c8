using System.Text;
using System.Runtime.InteropServices;

namespace ManagedProxy
{
	/// <summary>
	/// StdCall lets the native host pass function pointers for these callbacks.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate void OnReceiveRequestDataDelegate(StringBuilder url, ref bool close);

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate void OnReceiveResponseDataDelegate(StringBuilder host, StringBuilder uri, StringBuilder html_code, ref bool close);
}
