/*
 * Measures managed allocation and garbage-collection counts between successive BeginFrame calls,
 * which are meant to come once per frame. Each call reads the current counters and subtracts the
 * values saved by the previous call. It then adds the differences to running totals and to a
 * 60-frame window that yields a recent per-frame average.
 */
using System;

namespace IXDATOR.Client.Diagnostics;

internal sealed class FrameStats
{
	private long _lastAllocated;
	private int _lastGen0, _lastGen1, _lastGen2;
	private long _totalAllocated;
	private int _frames;

	private const int WindowFrames = 60;
	private long _windowAllocated;
	private int _windowFrames;

	public long BytesLastFrame { get; private set; }
	public int Gen0LastFrame { get; private set; }
	public int Gen0Total { get; private set; }
	public int Gen1Total { get; private set; }
	public int Gen2Total { get; private set; }

	public long AverageBytesPerFrame => _frames == 0 ? 0 : _totalAllocated / _frames;
	public long RecentBytesPerFrame { get; private set; }

	public void BeginFrame()
	{
		// This allocation counter is per thread, so all calls must come from the same thread for
		// the differences to mean anything.
		long allocated = GC.GetAllocatedBytesForCurrentThread();
		int gen0 = GC.CollectionCount(0);
		int gen1 = GC.CollectionCount(1);
		int gen2 = GC.CollectionCount(2);

		// The first call only records baselines, because there is no earlier sample to subtract.
		if (_frames > 0)
		{
			BytesLastFrame = allocated - _lastAllocated;
			Gen0LastFrame = gen0 - _lastGen0;
			Gen0Total += Gen0LastFrame;
			Gen1Total += gen1 - _lastGen1;
			Gen2Total += gen2 - _lastGen2;
			_totalAllocated += BytesLastFrame;
			_windowAllocated += BytesLastFrame;
			_windowFrames++;
			// The recent average changes once per 60 measured frames and holds between updates;
			// for example, 6,000,000 bytes over a window gives 100,000.
			if (_windowFrames == WindowFrames)
			{
				RecentBytesPerFrame = _windowAllocated / WindowFrames;
				_windowAllocated = 0;
				_windowFrames = 0;
			}
		}

		_lastAllocated = allocated;
		_lastGen0 = gen0;
		_lastGen1 = gen1;
		_lastGen2 = gen2;
		_frames++;
	}
}
