/*
 * Enumerates five ticket phases, from Submitted through NoConfirmation, in declared order.
 */
using System.Text.Json;

namespace HFTTrader.Core.Trading;

public enum TicketPhase { Submitted, Filled, Rejected, Unknown, NoConfirmation }
