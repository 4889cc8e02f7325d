/*
 * Checks, before each buffer write, that Emit has not ended the builder and 128 units are free,
 * else throws.
 */
using System;

namespace RalnoNia;

public ref partial struct EffectBuilder
{
	public void AssertCanAddToBuffer()
	{
		if (_ended)
		{
			throw new InvalidOperationException("Cannot add to the buffer after calling Emit");
		}
		const int cost = 128;
		while (state != null)
		{
			if (state.GUIEffectBufferLeft >= cost)
			{
				return;
			}
			state.Deeper();
		}
		// Reached only when state is null.
		ThrowEmptyBufferError(state);
	}
}
