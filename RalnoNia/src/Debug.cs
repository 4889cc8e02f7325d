/*
 * Bit-flag options for tree display and log formatting, each member occupying its own bit.
 */
using System.IO.MemoryMappedFiles;
using System.Numerics;
using RalnoNia;

[Flags]
public enum TreeControlFlags
{
	HideDisabled = 1 << 0,
	ShowInactive = 1 << 1,
	ShowScopeless = 1 << 2,
}

[Flags]
public enum LogFormatSpecialFlags
{
	ShowNode = 1 << 0,
	Show = 1 << 1,
}
