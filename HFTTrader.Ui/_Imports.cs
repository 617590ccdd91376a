/*
 * Declares an empty class with a no-op Execute method.
 */
namespace HFTTrader.Ui;

public class _Imports
{
    protected void Execute()
    {
    }
}
