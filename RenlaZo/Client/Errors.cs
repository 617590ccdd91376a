using System;

namespace RenlaZo.Client;

/// <summary>Base type for all client-side errors raised by RenlaZo.</summary>
public class RenlaZoException : Exception
{
    public RenlaZoException(string message) : base(message) { }
    public RenlaZoException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Raised when Logon fails.</summary>
public sealed class RenlaZoAuthException : RenlaZoException
{
    public RenlaZoAuthException(string message) : base(message) { }
    public RenlaZoAuthException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Raised when the server sends Logout.</summary>
public sealed class RenlaZoLogoutException : RenlaZoException
{
    /// <summary>
    /// Keeps the raw tag 58 text apart from the prefixed message so IsTooManySessions checks only
    /// the server's words.
    /// </summary>
    public RenlaZoLogoutException(string text) : base("Server logout: " + text) => Text = text;

    /// <summary>The raw text in tag 58 of the server's Logout.</summary>
    public string Text { get; }

    /// <summary>True if the logout text reports too many sessions.</summary>
    public bool IsTooManySessions =>
        Text.Contains("too many sessions", StringComparison.OrdinalIgnoreCase);
}
