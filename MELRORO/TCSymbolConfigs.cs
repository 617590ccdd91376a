using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MELRORO
{
    public static class TCSymbolConfigs
    {
        public const int MaxItasid = 65535;
        public const string NoneJson = "[]";

        /// <summary>
        /// A null or blank string means every symbol is subscribed; this is distinct from the "[]"
        /// string, which means none.
        /// </summary>
        public static bool IsSubscribeAll(string symbolsJson)
        {
            return string.IsNullOrWhiteSpace(symbolsJson);
        }

        public static bool IsSubscribeNone(string symbolsJson)
        {
            // Blank input means subscribe-all, so it must not count as none; invalid JSON is also
            // treated as not-none.
            if (string.IsNullOrWhiteSpace(symbolsJson)) return false;
            try
            {
                var list = JsonSerializer.Deserialize<List<TCSymbolConfig>>(symbolsJson);
                return list != null && list.Count == 0;
            }
            catch
            {
                return false;
            }
        }

        public static List<string> ParseSymbolsToSubscribe(string symbolsJson)
        {
            // Null means no filter (subscribe all); callers must tell it apart from an empty list,
            // which means subscribe none.
            if (string.IsNullOrWhiteSpace(symbolsJson)) return null;
            try
            {
                var list = JsonSerializer.Deserialize<List<TCSymbolConfig>>(symbolsJson);
                if (list == null) return null;
                // A literal empty array is returned as an empty list so that "none" survives even
                // though the filter below could give the same result for other input.
                if (list.Count == 0) return new List<string>();
                // Only entries with AutoSubscribe set and a non-blank key are kept; a non-empty
                // config where none qualify also yields an empty list.
                return list.Where(s => s.AutoSubscribe && !string.IsNullOrWhiteSpace(s.SymbolKey)).Select(s => s.SymbolKey).ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Symbols that should receive MarketDepth pushes (OrderBooks push list). Missing JSON or parse failure → empty (no depth until set).
        /// </summary>
        public static List<string> ParseOrderBooksToSubscribe(string symbolsJson)
        {
            if (string.IsNullOrWhiteSpace(symbolsJson))
                return new List<string>();
            try
            {
                var list = JsonSerializer.Deserialize<List<TCSymbolConfig>>(symbolsJson);
                return list?.Where(s => s.AutoSubscribeOrderBook && !string.IsNullOrWhiteSpace(s.SymbolKey))
                    .Select(s => s.SymbolKey)
                    .ToList() ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Assigns <see cref="TCSymbolConfig.InternalTradingAccountSymbolId"/> for every entry.
        /// <para>Uniqueness is guaranteed against the provided <paramref name="list"/>. When an
        /// <paramref name="existing"/> set is supplied it is treated as already-persisted and its
        /// ITASIDs are preserved (matched by symbol key); only new symbols or conflicting ones get a
        /// free ITASID. When <paramref name="existing"/> is null every entry is considered new.</para>
        /// <para>Returns true when at least one ITASID was assigned or changed.</para>
        /// </summary>
        public static bool AssignItasids(List<TCSymbolConfig> list, IEnumerable<TCSymbolConfig> existing = null)
        {
            System.ArgumentNullException.ThrowIfNull(list);

            // At most 65535 entries fit, because ITASIDs run from 1 to 65535 and 0 means
            // unassigned.
            if (list.Count > MaxItasid)
                throw new System.InvalidOperationException($"An account cannot hold more than {MaxItasid} symbols (got {list.Count}).");

            // This is a snapshot used to report a change; it is taken before Phase 2 zeroes any
            // duplicate ids.
            ushort[] before = list.Select(c => c.InternalTradingAccountSymbolId).ToArray();
            var used = new HashSet<ushort>();
            var preserved = new bool[list.Count];

            // Phase 1: preserve existing ITASIDs (from the persisted set) where possible.
            if (existing != null)
            {
                var map = new Dictionary<string, ushort>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var c in existing)
                {
                    // Persisted entries with id 0 have none assigned, so they are not used. If a
                    // key repeats, the last entry wins.
                    if (!string.IsNullOrEmpty(c.SymbolKey) && c.InternalTradingAccountSymbolId != 0)
                        map[c.SymbolKey] = c.InternalTradingAccountSymbolId;
                }

                for (int i = 0; i < list.Count; i++)
                {
                    string key = list[i].SymbolKey;
                    // used.Add fails when two list entries share a key, so only the first gets the
                    // persisted id and later ones fall through to Phase 2.
                    if (!string.IsNullOrEmpty(key) && map.TryGetValue(key, out var itasid) && used.Add(itasid))
                    {
                        list[i].InternalTradingAccountSymbolId = itasid;
                        preserved[i] = true;
                    }
                }
            }

            // Phase 2: clear conflicts (duplicates inside the array), then
            // fill every remaining zero ITASID with a never-used value starting at 1.
            for (int i = 0; i < list.Count; i++)
            {
                if (!preserved[i])
                {
                    var it = list[i];
                    // The first entry to claim an id keeps it. A later duplicate is zeroed and
                    // gets a new id, e.g. ids [3,3] become [3,1].
                    if (it.InternalTradingAccountSymbolId == 0 || !used.Add(it.InternalTradingAccountSymbolId))
                        it.InternalTradingAccountSymbolId = 0;
                }
            }

            ushort allocate = 1;
            foreach (var it in list)
            {
                if (it.InternalTradingAccountSymbolId != 0) continue;
                while (allocate < MaxItasid && used.Contains(allocate)) allocate++;
                // Reached when allocate stops at 65535 and that id is already taken, which means
                // every id is in use.
                if (used.Contains(allocate))
                    throw new System.InvalidOperationException($"Cannot assign more symbols: all ITASIDs 1..{MaxItasid} are in use.");

                it.InternalTradingAccountSymbolId = allocate;
                used.Add(allocate);
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].InternalTradingAccountSymbolId != before[i]) return true;
            }
            return false;
        }

        /// <summary>
        /// Merges new catalog entries (deduped by name) into <paramref name="list"/>, applies the
        /// symbol mapping (backfilling MappingIsmid) and assigns ITASIDs.
        /// <para>New entries take <paramref name="autoSubscribeNew"/> when it has a value, otherwise
        /// their <c>AutoSubscribe</c> is resolved from the mapping table. Returns true when the
        /// persisted set changed and therefore needs saving.</para>
        /// </summary>
        public static bool MergeCatalog(List<TCSymbolConfig> list, IEnumerable<TCSymbolInfo> catalog, bool? autoSubscribeNew = null)
        {
            System.ArgumentNullException.ThrowIfNull(list);
            System.ArgumentNullException.ThrowIfNull(catalog);

            // Keys match case-insensitively, so "EURUSD" in the catalog does not add a second
            // entry next to an existing "eurusd". Repeats within the catalog are skipped too.
            var seen = new HashSet<string>(list.Select(c => c.SymbolKey), System.StringComparer.OrdinalIgnoreCase);
            var additions = new List<TCSymbolConfig>();
            foreach (var ci in catalog)
            {
                if (ci == null || string.IsNullOrEmpty(ci.SymbolKey)) continue;
                if (!seen.Add(ci.SymbolKey)) continue;
                additions.Add(TCSymbolConfig.FromSymbolInfo(ci, false));
            }

            if (additions.Count > 0)
            {
                TCSymbolMapper.ApplySymbolMapping(additions);
                if (autoSubscribeNew.HasValue)
                {
                    bool enable = autoSubscribeNew.GetValueOrDefault();
                    foreach (var descriptor in additions) descriptor.AutoSubscribe = enable;
                }
                else
                {
                    // This runs only when the caller gives no explicit value, so the mapping table
                    // decides AutoSubscribe for new entries.
                    TCSymbolMapper.ApplyAutoSubscribeFromMapping(additions);
                }
                list.AddRange(additions);
            }

            // The snapshot is taken after additions are appended so that its indexes line up with
            // the list; new entries are already counted through additions.Count.
            var before = list.Select(c => (c.SymbolMapping, c.MappingIsmid)).ToList();
            TCSymbolMapper.ApplySymbolMapping(list);
            foreach (var cfg in list)
            {
                // A mapping ID of 0 is backfilled only when a mapping name exists; a nonzero ID is
                // never overwritten here.
                if (cfg.MappingIsmid == 0 && !string.IsNullOrEmpty(cfg.SymbolMapping))
                    cfg.MappingIsmid = TCSymbolMapper.GetMappingIsmidAndDigits(cfg.SymbolMapping).Item1;
            }
            bool mappingChanged = false;
            for (int i = 0; i < list.Count; i++)
            {
                var b = before[i];
                if (b.SymbolMapping != list[i].SymbolMapping || b.MappingIsmid != list[i].MappingIsmid)
                {
                    mappingChanged = true;
                    break;
                }
            }

            // No existing set is passed, so ids already in the list are kept unless they are 0 or
            // duplicated.
            bool itasidChanged = AssignItasids(list);
            return additions.Count > 0 || mappingChanged || itasidChanged;
        }
    }
}
