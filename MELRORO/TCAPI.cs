/*
 * Holds one process-wide TCAdapterManager, created when this class is first used, and registers
 * every adapter built by Create with it; Shutdown disposes that manager.
 */
using System;
using System.Net.Http;

namespace MELRORO;

/// <summary>
/// アダプターの作成と管理を提供するエントリポイント
/// </summary>
public static class TCAPI
{
    private static TCAdapterManager _manager = new TCAdapterManager();

    /// <summary>
    /// 設定オブジェクトに基づいて適切なアダプターを作成します
    /// </summary>
    /// <param name="settings">アダプター設定（AdapterTypeで作成するアダプター種類を決定）</param>
    /// <returns>作成されたアダプターインスタンス</returns>
    public static ITCAdapter Create(TCAdapterBaseSettings settings)
    {
        // The adapter type needs a public constructor that accepts the settings object, or
        // Activator throws. The cast throws if the created object is not an ITCAdapter.
        ITCAdapter adapter = (ITCAdapter)Activator.CreateInstance(settings.AdapterType, settings)!;
        _manager.AddAdapter(adapter);
        
        return adapter;
    }

    public static TCAdapterManager GetManager()
    {
        return _manager;
    }

    /// <summary>
    /// シャットダウン処理
    /// タイマーを破棄し、全アダプターのログ購読を解除する
    /// </summary>
    public static void Shutdown()
    {
        _manager?.Dispose();
    }
}
