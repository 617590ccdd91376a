namespace HFTTrader.Core.Sql;

/// <summary>One example query offered by the SQL editor.</summary>
public sealed record SqlExample(string Id, string Name, string Hint, string Sql);
