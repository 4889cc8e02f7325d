using System.Diagnostics;

namespace IXDATOR.Client.App;

// Knows the main thread (the one that creates the ClientApp and runs the frames), so that
// work bound to the UI state can assert it runs there.
internal static class ThreadManager
{
	private static int _mainThreadId = -1;

	public static void SetMainThread() => _mainThreadId = Environment.CurrentManagedThreadId;

	[Conditional("DEBUG")]
	public static void AssertOnMainThread()
		=> Debug.Assert(_mainThreadId == -1 || Environment.CurrentManagedThreadId == _mainThreadId, "Called off the main thread.");
}
