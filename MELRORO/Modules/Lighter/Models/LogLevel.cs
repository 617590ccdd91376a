/*
 * Four severity levels, numbered from Debug 0 to Error 3.
 */
namespace MELRORO.Modules.Lighter.Models;

public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
}
