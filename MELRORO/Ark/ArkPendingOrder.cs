/*
 * Holds one in-flight order request along with a snapshot of what the account already showed when
 * it was created: known ticket ids, open amount and pending ids. Another party resolves the
 * request by completing Completion with an ArkFill. Readers either await Task or poll IsFilled and
 * Fill. DealerPendingId, AbandonedUtc and Tag stay settable after construction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELRORO.Ark;

internal sealed class ArkPendingOrder
{
	/// <summary>
	/// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
	/// completes this source.
	/// </summary>
	internal readonly TaskCompletionSource<ArkFill> Completion = new TaskCompletionSource<ArkFill>(TaskCreationOptions.RunContinuationsAsynchronously);

	internal ArkPendingOrder(long seq, ArkFillKind kind, long userId, long currencyId, int posType, decimal serverAmount, long ticketId, DateTime createdUtc, IReadOnlyCollection<long> knownTickets, decimal? knownOpenAmount, IReadOnlyCollection<long> knownPendingIds = null)
	{
		// Null becomes an empty set and non-null input is copied into a new HashSet, so the
		// snapshot does not follow later changes to the caller's collection.
		KnownPendingIds = ((knownPendingIds == null) ? new HashSet<long>() : new HashSet<long>(knownPendingIds));
		Seq = seq;
		Kind = kind;
		UserId = userId;
		CurrencyId = currencyId;
		PosType = posType;
		ServerAmount = serverAmount;
		TicketId = ticketId;
		CreatedUtc = createdUtc;
		KnownTickets = ((knownTickets == null) ? new HashSet<long>() : new HashSet<long>(knownTickets));
		KnownOpenAmount = knownOpenAmount;
	}

	internal long Seq { get; }

	internal ArkFillKind Kind { get; }

	internal long UserId { get; }

	internal long CurrencyId { get; }

	internal int PosType { get; }

	internal decimal ServerAmount { get; }

	internal long TicketId { get; }

	internal DateTime CreatedUtc { get; }

	internal IReadOnlySet<long> KnownTickets { get; }

	internal decimal? KnownOpenAmount { get; }

	internal IReadOnlySet<long> KnownPendingIds { get; }

	internal long? DealerPendingId { get; set; }

	internal DateTime? AbandonedUtc { get; set; }

	internal object Tag { get; set; }

	internal bool IsAbandoned => AbandonedUtc.HasValue;

	internal Task<ArkFill> Task => Completion.Task;

	internal bool IsFilled => Completion.Task.IsCompletedSuccessfully;

	/// <summary>
	/// Null until the task completes successfully, so faulted or cancelled completions also give
	/// null and reading Result here cannot block.
	/// </summary>
	internal ArkFill Fill => IsFilled ? Completion.Task.Result : null;
}
