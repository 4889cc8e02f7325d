/*
 * Keeps the latest 512 RPC trace events in a fixed ring, with every access under one lock. A
 * request with a non-empty id stays in an open-request map until its response or dispatch failure
 * arrives. That later event completes the same entry with response size, result, error and elapsed
 * time, while a response that matches nothing gets an entry of its own. Payloads are kept by
 * reference only when capture is on and their size fits the limit. CopyTo returns the entries
 * oldest first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IXDATOR.Core.Rpc;

namespace IXDATOR.Client.Diagnostics;

/// <summary>
/// CopyTo hands out these same objects, so later events can still change fields of an entry that
/// has already been copied.
/// </summary>
internal sealed class RpcMessageEntry
{
	public long Sequence;
	public RpcTraceKind Kind;
	public DateTime TimestampUtc;
	public Guid RequestId;
	public string MethodName = "";

	public int RequestBytes;
	public int ResponseBytes;

	public byte[][] Args;
	public byte[] Result;

	public double DurationMs;
	public bool IsComplete;
	public string Error;

	/// <summary>
	/// Raw Stopwatch timestamp of the first event, used to compute DurationMs once the reply or
	/// failure arrives.
	/// </summary>
	internal long StartTicks;

	/// <summary>
	/// Outgoing means queued on this side; the received kinds count as incoming.
	/// </summary>
	public bool IsOutgoing => Kind is RpcTraceKind.RequestQueued or RpcTraceKind.NotificationQueued;
}


internal sealed class RpcMessageLog : IRpcObserver
{
	public const int Capacity = 512;
	/// <summary>
	/// Argument or result payloads larger than 64 KiB in total are not kept, and the entry then
	/// holds null.
	/// </summary>
	private const int MaxCapturedPayloadBytes = 64 * 1024;

	private readonly Lock _lock = new();
	private readonly RpcMessageEntry[] _ring = new RpcMessageEntry[Capacity];
	private readonly Dictionary<Guid, RpcMessageEntry> _openRequests = new();
	private int _writeIndex;
	private int _count;
	private long _sequence;

	public bool CapturePayloads = true;

	void IRpcObserver.OnEvent(in RpcTraceEvent e) => OnEvent(e);

	public void OnEvent(in RpcTraceEvent e)
	{
		using (_lock.EnterScope())
		{
			switch (e.Kind)
			{
				case RpcTraceKind.RequestQueued:
				case RpcTraceKind.RequestReceived:
					{
						var slot = Append(e);
						slot.RequestBytes = e.FrameBytes;
						slot.Args = Capture(e.Args);
						// A request with an empty id can never be matched to a response, so it is
						// not tracked as open.
						if (e.RequestId != Guid.Empty)
						{
							_openRequests[e.RequestId] = slot;
						}
						break;
					}
				case RpcTraceKind.NotificationQueued:
				case RpcTraceKind.NotificationReceived:
					{
						var slot = Append(e);
						slot.RequestBytes = e.FrameBytes;
						slot.Args = Capture(e.Args);
						slot.IsComplete = true;
						break;
					}
				case RpcTraceKind.ResponseReceived:
					{
						// With no open request (empty id, evicted or cleared), the new entry
						// starts at this event's own timestamp, so its duration comes out as zero.
						var slot = TakeOpenRequest(e.RequestId) ?? Append(e);
						slot.ResponseBytes = e.FrameBytes;
						slot.Error = e.Error?.Message;
						slot.Result = Capture(e.Result);
						slot.DurationMs = System.Diagnostics.Stopwatch.GetElapsedTime(slot.StartTicks, e.Timestamp).TotalMilliseconds;
						slot.IsComplete = true;
						break;
					}
				case RpcTraceKind.DispatchFailed:
					{
						var slot = TakeOpenRequest(e.RequestId) ?? Append(e);
						slot.Error = e.Error?.Message ?? "dispatch failed";
						slot.DurationMs = System.Diagnostics.Stopwatch.GetElapsedTime(slot.StartTicks, e.Timestamp).TotalMilliseconds;
						slot.IsComplete = true;
						break;
					}
				default:
					{
						var slot = Append(e);
						slot.IsComplete = true;
						break;
					}
			}
		}
	}

	
	public void CopyTo(List<RpcMessageEntry> dest)
	{
		dest.Clear();
		using (_lock.EnterScope())
		{
			// Once the ring has wrapped, the oldest entry sits at the write index; for example,
			// after 515 appends _writeIndex is 3 and copying starts there.
			int start = _count < Capacity ? 0 : _writeIndex;
			for (int i = 0; i < _count; i++)
			{
				dest.Add(_ring[(start + i) % Capacity]);
			}
		}
	}

	public void Clear()
	{
		using (_lock.EnterScope())
		{
			// _sequence is not reset, so numbering continues after a clear.
			Array.Clear(_ring);
			_openRequests.Clear();
			_writeIndex = 0;
			_count = 0;
		}
	}

	private RpcMessageEntry Append(in RpcTraceEvent e)
	{
		var evicted = _ring[_writeIndex];
		// Overwriting a slot also drops its request from the open map, so a late response cannot
		// update an entry that has left the ring.
		if (evicted is { RequestId: var rid } && rid != Guid.Empty)
		{
			_openRequests.Remove(rid);
		}

		var slot = new RpcMessageEntry
		{
			Sequence = _sequence++,
			Kind = e.Kind,
			TimestampUtc = DateTime.UtcNow,
			RequestId = e.RequestId,
			MethodName = e.MethodName ?? "",
			StartTicks = e.Timestamp,
		};
		_ring[_writeIndex] = slot;
		_writeIndex = (_writeIndex + 1) % Capacity;
		if (_count < Capacity) _count++;
		return slot;
	}

	private RpcMessageEntry TakeOpenRequest(Guid requestId)
	{
		if (requestId == Guid.Empty) return null;
		return _openRequests.Remove(requestId, out var entry) ? entry : null;
	}

	private byte[][] Capture(byte[][] args)
	{
		if (!CapturePayloads || args == null) return null;
		int total = 0;
		foreach (var a in args) total += a?.Length ?? 0;
		// The arrays are kept as they are, not copied.
		return total > MaxCapturedPayloadBytes ? null : args;
	}

	private byte[] Capture(byte[] payload)
	{
		if (!CapturePayloads || payload == null) return null;
		return payload.Length > MaxCapturedPayloadBytes ? null : payload;
	}
}
