/*
 * Defines four exception types, one for each failure kind: nonce, symbol, trade and connection.
 * Each derives straight from Exception, so callers can catch them separately by type.
 */
using MELRORO.Modules.Lighter.Models;
using System;
using static MELRORO.Modules.Lighter.Models.LighterModels;


namespace MELRORO.Modules.Lighter.Models
{
    #region Exceptions

public class LighterNonceException : Exception
{
    /// <summary>
    /// Stays 0 unless one of the two code-taking constructors set it, so 0 can mean either that no
    /// code was given or that code 0 was passed.
    /// </summary>
    public int Code { get; }

    public LighterNonceException() {}
    public LighterNonceException(string message) : base(message) {}
    public LighterNonceException(string message, Exception innerException) : base(message, innerException) {}

    public LighterNonceException(string message, int code) : base(message)
    {
        Code = code;
    }

    public LighterNonceException(string message, int code, Exception innerException) : base(message, innerException)
    {
        Code = code;
    }
}

public class LighterSymbolException : Exception
{
    public LighterSymbolException(string message) : base(message) { }
}

public class LighterTradeException : Exception
{
    public LighterTradeException(string message) : base(message) { }
    public LighterTradeException(string message, Exception innerException) : base(message, innerException) { }
}

public class LighterConnectionException : Exception
{
    public LighterConnectionException(string message) : base(message) { }
    public LighterConnectionException(string message, Exception innerException) : base(message, innerException) { }
}
#endregion

}
