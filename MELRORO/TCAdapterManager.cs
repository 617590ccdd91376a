using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace MELRORO;

/// <summary>
/// アダプター管理クラス
/// 全てのアダプターを管理し、定期的に処理を実行する
/// </summary>
public class TCAdapterManager : IDisposable
{
    private readonly List<ITCAdapter> _adapters;
    private readonly object _lockObject = new();
    private readonly System.Threading.Timer? _timer;
    private DateTime _lastProcessTime = DateTime.MinValue;
    /// <summary>
    /// Guards against timer callbacks that arrive early or overlap: any call within 500 ms of the
    /// previous run is skipped.
    /// </summary>
    private const double MinCallIntervalMs = 500;

    /// <summary>
    /// アダプターが発行したログを一意に扱うためのコールバック
    /// </summary>
    public Action<TCLogRecord>? OnLog { get; set; }

    public TCAdapterManager()
    {
        // The first tick is one second after construction, then every second.
        _adapters = new List<ITCAdapter>();
        // 1秒ごとにProcessOnOneSecondを呼び出すタイマー
        _timer = new System.Threading.Timer(
            ProcessAllAdapters,
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// アダプターを管理対象に追加
    /// </summary>
    public void AddAdapter(ITCAdapter adapter)
    {
        lock (_lockObject)
        {
            // Adding the same adapter again is a no-op, so PublishLog is never subscribed twice.
            if (_adapters.Contains(adapter))
            {
                return;
            }
            _adapters.Add(adapter);

            adapter.OnLog += PublishLog;
        }
    }

    /// <summary>
    /// アダプターを管理対象から削除
    /// </summary>
    public void RemoveAdapter(ITCAdapter adapter)
    {
        lock (_lockObject)
        {
            if (_adapters.Remove(adapter))
            {
                adapter.OnLog -= PublishLog;
            }
        }
    }

    /// <summary>
    /// 全アダプターのProcessOnOneSecondを実行
    /// </summary>
    private void ProcessAllAdapters(object? state)
    {
        var now = DateTime.UtcNow;
        // This check and the timestamp update happen outside the lock, so two overlapping
        // callbacks can both pass it; the second then skips at TryEnter below.
        if ((now - _lastProcessTime).TotalMilliseconds < MinCallIntervalMs)
        {
            return;
        }
        _lastProcessTime = now;

        // Holding the lock during processing means Add/Remove wait until every adapter has
        // finished its tick. A callback that finds the lock taken skips this tick instead of
        // queueing behind it.
        if (!System.Threading.Monitor.TryEnter(_lockObject))
        {
            return;
        }
        try
        {
            foreach (var adapter in _adapters)
            {
                try
                {
                    adapter.ProcessOnOneSecond();
                }
                catch (Exception ex)
                {
                    // One adapter's exception is reported as a system log and does not stop the
                    // rest from running.
                    OnLog?.Invoke(new TCLogRecord(
                        Ts: DateTime.UtcNow,
                        AdapterID: adapter.InternalTradingAccountId.ToString(CultureInfo.InvariantCulture),
                        AdapterType: adapter.GetType().Name,
                        Origin: TCLogOrigin.SYS,
                        Level: TCLogLevel.ERROR,
                        BaseFeature: nameof(TCAdapterManager),
                        Function: nameof(adapter.ProcessOnOneSecond),
                        Message: ex.Message));
                }
            }
        }
        finally
        {
            System.Threading.Monitor.Exit(_lockObject);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();

        // アダプター参照を解放してイベント購読を切る
        foreach (var adapter in _adapters)
        {
            adapter.OnLog -= PublishLog;
        }
    }

    private void PublishLog(TCLogRecord log)
    {
        OnLog?.Invoke(log);
    }
}
