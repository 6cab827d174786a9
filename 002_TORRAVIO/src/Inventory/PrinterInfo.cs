using System;
using System.Net.Sockets;
using System.Text.Json;

namespace TORRAVIO.Inventory;

/// <summary>One printer of the list. Where and how it is connected lives here: a thermal printer on a Windows queue and one on an IP address are two cards of the list, not two dialogs apart.</summary>
public sealed class PrinterInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Purpose { get; set; } = "RECEIPT";                    // RECEIPT | KOT | BOTH
    /// <summary>
    /// Any other Purpose value serves neither KOT nor receipts.
    /// </summary>
    public bool ForKot => Purpose is "KOT" or "BOTH";
    public bool ForReceipt => Purpose is "RECEIPT" or "BOTH";
    public string ConnType { get; set; } = "WINDOWS";                   // WINDOWS | NETWORK
    public string RenderMode { get; set; } = "GRAPHIC";                 // GRAPHIC | ESCPOS
    /// <summary>On an IP printer the language is ESC/POS whatever was picked: a raw port takes the commands of the printer and nothing else.</summary>
    public bool EscPos => ConnType == "NETWORK" || RenderMode == "ESCPOS";
    public int PaperMM { get; set; } = 80;
    /// <summary>
    /// Paper wider than 58 mm gets 48 columns, anything else 32. Example: 80 mm gives 48, 58 mm
    /// gives 32.
    /// </summary>
    public int Columns => PaperMM > 58 ? 48 : 32;
    public int Copies { get; set; } = 1;
    public bool CutPaper { get; set; } = true;
    public bool OpenDrawer { get; set; }
    /// <summary>Whether the branding header is printed above the text.</summary>
    public bool PrintLogo { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; } = 9100;
    public string QueueName { get; set; } = "";
    /// <summary>The terminal the printer is physically connected to; empty means every terminal (and the office).</summary>
    public string Terminal { get; set; } = "";
    /// <summary>True when this printer is for this terminal: no terminal named means every terminal can use it.</summary>
    public bool OnThisPc => Terminal == "" || string.Equals(Terminal, PrinterStore.Terminal, StringComparison.OrdinalIgnoreCase);
    public bool Enabled { get; set; } = true;
    public bool IsDefaultKot { get; set; }
    public bool IsDefaultReceipt { get; set; }
    public bool Deleted { get; set; }
    public string LastError { get; set; } = "";
    public DateTime? LastOkAt { get; set; }
    public DateTime? LastErrorAt { get; set; }
    /// <summary>
    /// A network printer shows host:port; a Windows printer shows its queue, plus the terminal when
    /// one is set.
    /// </summary>
    public string Where => ConnType == "NETWORK" ? $"{Host}:{Port}" : QueueName + (Terminal != "" ? " (on " + Terminal + ")" : "");
    /// <summary>
    /// MemberwiseClone gives a shallow copy; every field here is a value or a string, so the copy
    /// shares nothing mutable.
    /// </summary>
    public PrinterInfo Clone() => (PrinterInfo)MemberwiseClone();
    public override string ToString() => Name;
}
