using System;
using System.Globalization;

namespace MELRORO.Ark;

/// <summary>
///     Tracks the offset between ARK server wall-clock times and UTC.
///     Each open-position reflection yields an observed offset, rounded to the
///     quarter hour on which GMT offsets live; once 3 consecutive observations agree
///     on a NEW value the clock adopts it (a warning is logged).
/// </summary>
internal sealed class ArkServerClock
{
	private static readonly TimeSpan Quantum = TimeSpan.FromMinutes(15);

	private TimeSpan _offset;

	private TimeSpan _candidate;

	private int _agree;

	private readonly object _gate = new object();

	internal ArkServerClock(TimeSpan offset)
	{
		_offset = offset;
	}

	internal TimeSpan Offset
	{
		get
		{
			lock (_gate)
			{
				return _offset;
			}
		}
	}

	/// <summary>
	///     Parses a GMT offset value ("0", "-5", "+5:30").
	///     Returns Zero for absent or malformed input.
	/// </summary>
	internal static TimeSpan ParseGmtOffset(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return TimeSpan.Zero;
		}
		string text2 = text.Trim();
		bool flag = text2.StartsWith("-");
		// The minutes part is read as two digits, padded on the right. "+5:30" and "5.3" both give
		// 5h30m, and "-5:45" gives -5h45m. An unparseable minutes part becomes 0.
		string[] array = text2.TrimStart('+', '-').Split('.', ':');
		int result;
		if (!int.TryParse(array[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
		{
			return TimeSpan.Zero;
		}
		int result2 = 0;
		if (array.Length > 1 && !int.TryParse(array[1].PadRight(2, '0').Substring(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out result2))
		{
			result2 = 0;
		}
		TimeSpan timeSpan = new TimeSpan(result, result2, 0);
		if (!flag)
		{
			return timeSpan;
		}
		return -timeSpan;
	}

	internal DateTime? ToUtc(string serverTime)
	{
		if (!ArkFormat.TryParseTickTime(serverTime, out var ticks))
		{
			return null;
		}
		// Server time minus the offset gives UTC, so a +2h offset maps 12:00 server time to 10:00
		// UTC.
		return DateTime.SpecifyKind(ticks - Offset, DateTimeKind.Utc);
	}

	/// <summary>Feeds an observation from a position reflection: serverTime is the server's timestamp, receivedUtc the matching UTC instant.</summary>
	internal void Observe(string serverTime, DateTime receivedUtc)
	{
		if (!ArkFormat.TryParseTickTime(serverTime, out var ticks))
		{
			return;
		}
		// Rounded to the nearest 15 minutes, so a server-to-UTC gap of 1h58m becomes 2h.
		TimeSpan timeSpan = TimeSpan.FromTicks((long)Math.Round((double)(ticks - receivedUtc).Ticks / (double)Quantum.Ticks) * Quantum.Ticks);
		lock (_gate)
		{
			// Seeing the current offset again resets the streak, so the three agreeing
			// observations must be consecutive.
			if (timeSpan == _offset)
			{
				_agree = 0;
				return;
			}
			if (timeSpan == _candidate)
			{
				_agree++;
			}
			else
			{
				// Any different value restarts the count at one.
				_candidate = timeSpan;
				_agree = 1;
			}
			if (_agree >= 3)
			{
				ArkLog.Warn($"ARK server clock offset {_offset} -> {timeSpan} (observed from trade reflections)");
				_offset = timeSpan;
				_agree = 0;
			}
		}
	}
}
