/*
 * Builds a readable listing of a session's pending change set by walking the store's change-set
 * cursor, one line per entry. The last byte of each stored key is a flag marking the entry as
 * add/modify or delete. The remaining key bytes and the value are passed to GetKvStringRepr for
 * formatting.
 */
using System;
using System.Text;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.Client.Diagnostics
{
	public class DebugUtils
	{
		public static string PrintChangeSet(DbSession session)
		{
			var sb = new StringBuilder();
			var cursor = session.Store.ChangeSet.CreateCursor();
			Span<byte> key = stackalloc byte[2];
			key[0] = 0;
			key[1] = 0;
			if (cursor.SetRange(key) == ResultCode.Success)
			{
				do
				{
					var (result, k, v) = cursor.GetCurrent();
					if (k.Length == 0)
					{
						Logging.Log(LogFlags.Error, "Invalid key!!");
						// In a do-while, continue jumps to the loop condition, so an empty key is
						// logged and skipped without ending the walk.
						continue;
					}
					// Key layout is entry key plus one trailing flag byte; for example, a
					// three-byte key splits into its first two bytes and the flag byte.
					var valueFlag = (ValueFlag)k[^1];
					var kTrunc = k[..^1];

					if (valueFlag == ValueFlag.AddModify)
					{
						sb.AppendLine($"AddModify: {GetKvStringRepr(kTrunc, v, session)}");
					}
					else if (valueFlag == ValueFlag.Delete)
					{
						sb.AppendLine($"Delete: {GetKvStringRepr(kTrunc, v, session)}");
					}
					else
					{
						sb.AppendLine($"Invalid value flag!!");
					}
				} while (cursor.Next().ResultCode == ResultCode.Success);
			}

			return sb.ToString();
		}

		public static string GetKvStringRepr(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value, DbSession session)
		{
			return $"";
		}
	}
}
