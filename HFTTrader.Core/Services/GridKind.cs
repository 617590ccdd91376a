/*
 * Classifies grid column values as text, number, temporal or boolean.
 */
using System.Text.Json.Nodes;

namespace HFTTrader.Core.Services;

public enum GridKind { Text, Number, Temporal, Bool }
