namespace HFTTrader.Ui;

/// <summary>
/// Which right-click menu the tree renders.
/// </summary>
public enum TreeMenuTarget { Branch, Folder, Account }
