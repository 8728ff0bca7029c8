#:project ../src/ManagedProxy.csproj
// Plays the native host: prints what the callbacks see.
using ManagedProxy;

WzManagedProxy.OnRequestAdd((url, ref close) => Console.WriteLine(url));
WzManagedProxy.OnResponseAdd((host, uri, html_code, ref close) => Console.WriteLine($"{host} {uri} {html_code.Length}"));
WzManagedProxy.Start(int.Parse(args[0]));
