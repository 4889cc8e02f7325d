/*
 * Marks an RPC interface with the names its generated APIs take, and each of its procedures with
 * how the reply travels: ContentEncoding.Gzip compresses the reply frame.
 */
namespace IXDATOR.Core.Rpc;

internal enum ContentEncoding : byte
{
    None = 0,
    Gzip = 1,
}

[AttributeUsage(AttributeTargets.Interface)]
internal sealed class RpcApiAttribute(string tsApiName, string serverApiName, string clientApiName) : Attribute
{
    public string TsApiName { get; } = tsApiName;
    public string ServerApiName { get; } = serverApiName;
    public string ClientApiName { get; } = clientApiName;
}

[AttributeUsage(AttributeTargets.Method)]
internal sealed class IxdatorRpcAttribute(ContentEncoding contentEncoding = ContentEncoding.None) : Attribute
{
    public ContentEncoding ContentEncoding { get; } = contentEncoding;
}
