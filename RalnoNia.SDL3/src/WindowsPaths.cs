/*
 * Fills two static path fields on the first Init call: the entry assembly's directory and the
 * system fonts folder. Both stay null until Init has run.
 */
using System;
using System.IO;
using System.Reflection;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.SDL3;
using Memory;

// Lazy loaders for a couple paths, things we don't need until exceptional cases.
public static class WindowsPaths
{
    public static string EntryAssemblyDir;
    public static string FontsDir;
    
    static readonly object LOCK = new();
    static bool isPathsInitialized = false;

    public static void Init()
    {
        // Double-checked: the unlocked test skips the lock once the paths are set, and the locked
        // test keeps a thread that waited for the lock from filling them again.
        if (isPathsInitialized) return;
        lock (LOCK)
        {
            if (isPathsInitialized) return;
            EntryAssemblyDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            FontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            isPathsInitialized = true;
        }
    }
}
