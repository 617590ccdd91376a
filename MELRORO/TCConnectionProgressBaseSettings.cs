namespace MELRORO
{
    /// <summary>
    /// Settings container for a TCConnectionProgressBase instance.
    /// </summary>
    public abstract class TCConnectionProgressBaseSettings : TCOrdersBaseSettings
    {
    }

}
