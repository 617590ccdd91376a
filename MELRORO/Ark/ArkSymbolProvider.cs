/*
 * Parses the currency list JSON and publishes three lookups: all rows by id, plus rows with
 * currencyTypeId 1 and a non-empty name, keyed both by id and by name. Each map is built fully
 * before its volatile field is replaced, so readers never see a half-filled dictionary. Load then
 * raises Loaded with the full map and returns the count of name-keyed entries.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace MELRORO.Ark;

internal class ArkSymbolProvider
{
	private volatile IReadOnlyDictionary<int, Currency> _byId = new Dictionary<int, Currency>();

	private volatile IReadOnlyDictionary<string, Currency> _byName = new Dictionary<string, Currency>();

	private volatile IReadOnlyDictionary<int, Currency> _all = new Dictionary<int, Currency>();

	internal IReadOnlyDictionary<int, Currency> AvailableSymbolsById => _byId;

	internal IReadOnlyDictionary<string, Currency> AvailableSymbolsByName => _byName;

	internal IReadOnlyDictionary<int, Currency> AllById => _all;

	internal event Action<IReadOnlyDictionary<int, Currency>> Loaded;

	internal int Load(JToken currencyData)
	{
		Dictionary<int, Currency> availableById = new Dictionary<int, Currency>();
		Dictionary<string, Currency> availableByName = new Dictionary<string, Currency>();
		Dictionary<int, Currency> allById = new Dictionary<int, Currency>();
		if (currencyData is JArray rows)
		{
			// Marking every error as handled lets Json.NET skip values it cannot convert instead
			// of aborting the whole list.
			JsonSerializer jsonSerializer = JsonSerializer.Create(new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				Culture = CultureInfo.InvariantCulture,
				Error = delegate(object _, Newtonsoft.Json.Serialization.ErrorEventArgs e)
				{
					e.ErrorContext.Handled = true;
				}
			});
			List<Currency> list = rows.ToObject<List<Currency>>(jsonSerializer);
			foreach (Currency item in list)
			{
				if (item != null)
				{
					// A repeated id overwrites the earlier row, so the last one wins.
					allById[item.id] = item;
					if (item.currencyTypeId == 1 && !string.IsNullOrEmpty(item.name))
					{
						availableById[item.id] = item;
						// Rows sharing a name collapse to the last one, so the by-name count can
						// be below the by-id count.
						availableByName[item.name] = item;
					}
				}
			}
		}
		// Data that is not a JSON array leaves all three maps empty and clears the previous
		// symbols.
		_byId = availableById;
		_byName = availableByName;
		_all = allById;
		ArkLog.Info($"Symbols loaded: {availableByName.Count}");
		try
		{
			// Handler exceptions are only logged, so Load still returns its count.
			this.Loaded?.Invoke(allById);
		}
		catch (Exception ex)
		{
			ArkLog.Error("Symbols Loaded handler failed: " + ex.Message);
		}
		return availableByName.Count;
	}

	internal bool TryGetByName(string name, out Currency currency)
	{
		currency = null;
		if (!string.IsNullOrEmpty(name))
		{
			return _byName.TryGetValue(name, out currency);
		}
		return false;
	}

	/// <summary>
	/// Searches the full map, including non-available types; ids that are zero, negative or above
	/// int.MaxValue return false.
	/// </summary>
	internal bool TryGet(long id, out Currency currency)
	{
		currency = null;
		if (id > 0 && id <= int.MaxValue)
		{
			return _all.TryGetValue((int)id, out currency);
		}
		return false;
	}

	internal string NameOf(long id)
	{
		if (!TryGet(id, out var currency))
		{
			// Unknown ids fall back to their invariant text, for example 42 gives "42".
			return id.ToString(CultureInfo.InvariantCulture);
		}
		return currency.name;
	}
}
