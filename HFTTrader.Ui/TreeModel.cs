namespace HFTTrader.Ui;

/// <summary>Where a drop lands relative to its target row.</summary>
public enum DropMode { None, Into, Before, After }

/// <summary>What's being dragged on the sidebar tree.</summary>
public enum DragKind { None, Account, Folder }
