using System.Collections.Generic;

namespace TORRAVIO.Inventory
{
    /// <summary>What one stock sync did: bills posted, bills reversed, the shortages and errors it met.</summary>
    public sealed class SyncResult
    {
        public int Posted { get; set; }
        public int Reversed { get; set; }
        public List<string> Shortages { get; } = new();
        public List<string> Errors { get; } = new();
    }
}
