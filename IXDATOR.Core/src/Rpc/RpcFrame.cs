/*
 * Declares a callback that edits a response's metadata in place through its ref parameter.
 */
namespace IXDATOR.Core.Rpc;

internal delegate void AfterDelegate(ref ResponseMetaData metaData);
