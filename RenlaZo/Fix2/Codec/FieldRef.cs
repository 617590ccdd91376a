namespace RenlaZo.Fix2.Codec;

/// <summary>
/// 12 bytes. Zero heap allocation once stored in a stackalloc buffer.
/// </summary>
public readonly record struct FieldRef(int Tag, int Offset, int Length);
