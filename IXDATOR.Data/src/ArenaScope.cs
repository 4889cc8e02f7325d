/*
 * Disposing calls PopTo on the arena with the position stored at creation.
 */
#pragma warning disable CS9191

namespace IXDATOR.Data;

internal struct ArenaScope : IDisposable
{
    public required Arena Arena;
    public required int Pos;

    public void Dispose()
    {
        Arena.PopTo(Pos);
    }
}
