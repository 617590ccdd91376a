namespace RenlaZo.Fix2.Codec;

/// <summary>Outcome of one <see cref="FixParser.TryParse"/> call.</summary>
public enum FixParseStatus
{
    Ok,
    NeedMore,
    Garbled,
}

/// <summary>Why a frame was rejected as garbled.</summary>
public enum FixParseError
{
    None,
    FrameTooLarge,
    BadPrefix,
    BadBodyLength,
    BadChecksum,
    MalformedField,
    TooManyFields,
    MissingMsgType,
    MissingSeqNum,
}
