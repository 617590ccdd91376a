/*
 * Keeps broker server lists in a process-wide dictionary keyed by the trimmed adapter type name,
 * guarded by one lock. Callers fill it with Set and read it with Get; it never loads data by
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELRORO;

/// <summary>
/// 静的メモリ内の Broker Server キャッシュ（アダプター用・アダプター種別キーで保持）
/// </summary>
public static class TCBrokerServerCache
{
    private static readonly object _lock = new();
    private static Dictionary<string, List<TCBrokerServer>> _cache = new();

    /// <summary>
    /// アダプター種別キーに対応するサーバーリストを取得します。
    /// キャッシュがなければ null を返します（キャッシュ更新は行いません）
    /// </summary>
    public static IReadOnlyList<TCBrokerServer>? Get(string adapterTypeName)
    {
        if (string.IsNullOrWhiteSpace(adapterTypeName))
        {
            return null;
        }

        // Keys are trimmed but compared case-sensitively, so " T4 " and "T4" share an entry while
        // "t4" does not.
        var key = adapterTypeName.Trim();
        lock (_lock)
        {
            // The stored list itself is returned, not a copy.
            return _cache.TryGetValue(key, out var list) ? list : null;
        }
    }

    /// <summary>
    /// アダプター種別キーに対応するキャッシュを指定リストで上書きします
    /// </summary>
    public static void Set(string adapterTypeName, IReadOnlyList<TCBrokerServer> list)
    {
        // A blank name is ignored without error here and in Invalidate, and Get returns null for
        // it.
        if (string.IsNullOrWhiteSpace(adapterTypeName))
        {
            return;
        }

        var key = adapterTypeName.Trim();
        // A List argument is stored as the same instance, so later changes the caller makes show
        // through Get; other lists are copied.
        var listCopy = list is List<TCBrokerServer> l ? l : list.ToList();

        lock (_lock)
        {
            _cache[key] = listCopy;
        }
    }

    /// <summary>アダプター種別キーに対応するキャッシュを削除します</summary>
    public static void Invalidate(string adapterTypeName)
    {
        if (string.IsNullOrWhiteSpace(adapterTypeName))
        {
            return;
        }

        lock (_lock)
        {
            _cache.Remove(adapterTypeName.Trim());
        }
    }

    /// <summary>全アダプター種別のキャッシュを削除します</summary>
    public static void InvalidateAll()
    {
        lock (_lock)
        {
            _cache.Clear();
        }
    }
}
