// Platform layer: the .NET APIs that net48 lacks and the code calls, in their smallest same-behaviour form.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}
namespace System.Net.Http
{
    internal sealed class SocketsHttpConnectionContext { public System.Net.DnsEndPoint DnsEndPoint { get; } = null!; public HttpRequestMessage InitialRequestMessage { get; } = null!; }
}
