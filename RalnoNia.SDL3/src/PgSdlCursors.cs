/*
 * Creates one SDL system cursor per supported PgCursor shape in the static constructor, so all of
 * them are made once, when the class is first used. It then maps PgCursor values onto these
 * cursors for SDL.SetCursor.
 */
using System;
using SDL3;
using RalnoNia;

namespace RalnoNia.SDL3;

public static class PgSdlCursors
{
    public static IntPtr Pointer;
    public static IntPtr Text;
    public static IntPtr ResizeNS;
    public static IntPtr ResizeWE;
    public static IntPtr ResizeNESW;
    public static IntPtr ResizeNWSE;
    public static IntPtr Move;
    public static IntPtr Hand;
    public static IntPtr NotAllowed;

    static PgSdlCursors()
    {
        Pointer = SDL.CreateSystemCursor(SDL.SystemCursor.Default);
        Text = SDL.CreateSystemCursor(SDL.SystemCursor.Text);
        ResizeNS = SDL.CreateSystemCursor(SDL.SystemCursor.NSResize);
        ResizeWE = SDL.CreateSystemCursor(SDL.SystemCursor.EWResize);
        ResizeNESW = SDL.CreateSystemCursor(SDL.SystemCursor.NESWResize);
        ResizeNWSE = SDL.CreateSystemCursor(SDL.SystemCursor.NWSEResize);
        Move = SDL.CreateSystemCursor(SDL.SystemCursor.Move);
        // PgCursor.Hand uses SDL's Pointer system cursor, while PgCursor.Pointer uses SDL's
        // Default arrow.
        Hand = SDL.CreateSystemCursor(SDL.SystemCursor.Pointer);
        NotAllowed = SDL.CreateSystemCursor(SDL.SystemCursor.NotAllowed);
    }

    public static IntPtr GetCursor(PgCursor cursor)
    {
        // Any PgCursor value without its own case falls back to the default arrow.
        return cursor switch
        {
            PgCursor.Pointer => Pointer,
            PgCursor.Text => Text,
            PgCursor.ResizeNS => ResizeNS,
            PgCursor.ResizeWE => ResizeWE,
            PgCursor.ResizeNESW => ResizeNESW,
            PgCursor.ResizeNWSE => ResizeNWSE,
            PgCursor.Move => Move,
            PgCursor.Hand => Hand,
            PgCursor.NotAllowed => NotAllowed,
            _ => Pointer,
        };
    }

    /// <summary>
    /// Goes through GetCursor, so the first call also runs the static constructor and creates every
    /// cursor.
    /// </summary>
    public static void Apply(PgCursor cursor)
    {
        SDL.SetCursor(GetCursor(cursor));
    }
}
