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
		string trimmed = text.Trim();
		bool negative = trimmed.StartsWith("-");
		// The minutes part is read as two digits, padded on the right. "+5:30" and "5.3" both give
		// 5h30m, and "-5:45" gives -5h45m. An unparseable minutes part becomes 0.
		string[] parts = trimmed.TrimStart('+', '-').Split('.', ':');
		int hours;
		if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hours))
		{
			return TimeSpan.Zero;
		}
		int minutes = 0;
		if (parts.Length > 1 && !int.TryParse(parts[1].PadRight(2, '0').Substring(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes))
		{
			minutes = 0;
		}
		TimeSpan offset = new TimeSpan(hours, minutes, 0);
		if (!negative)
		{
			return offset;
		}
		return -offset;
	}

	internal DateTime? ToUtc(string serverTime)
	{
		if (!ArkFormat.TryParseTickTime(serverTime, out var serverDateTime))
		{
			return null;
		}
		// Server time minus the offset gives UTC, so a +2h offset maps 12:00 server time to 10:00
		// UTC.
		return DateTime.SpecifyKind(serverDateTime - Offset, DateTimeKind.Utc);
	}

	/// <summary>Feeds an observation from a position reflection: serverTime is the server's timestamp, receivedUtc the matching UTC instant.</summary>
	internal void Observe(string serverTime, DateTime receivedUtc)
	{
		if (!ArkFormat.TryParseTickTime(serverTime, out var serverDateTime))
		{
			return;
		}
		// Rounded to the nearest 15 minutes, so a server-to-UTC gap of 1h58m becomes 2h.
		TimeSpan observedOffset = TimeSpan.FromTicks((long)Math.Round((double)(serverDateTime - receivedUtc).Ticks / Quantum.Ticks) * Quantum.Ticks);
		lock (_gate)
		{
			// Seeing the current offset again resets the streak, so the three agreeing
			// observations must be consecutive.
			if (observedOffset == _offset)
			{
				_agree = 0;
				return;
			}
			if (observedOffset == _candidate)
			{
				_agree++;
			}
			else
			{
				// Any different value restarts the count at one.
				_candidate = observedOffset;
				_agree = 1;
			}
			if (_agree >= 3)
			{
				ArkLog.Warn($"ARK server clock offset {_offset} -> {observedOffset} (observed from trade reflections)");
				_offset = observedOffset;
				_agree = 0;
			}
		}
	}
}
