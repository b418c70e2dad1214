using System;
using System.Collections.Generic;

namespace GoogleLib.Service
{
    /// <summary>
    /// What the last refresh left behind, stored in the cache under "#sync".
    /// </summary>
    public class SyncState
    {
        /// <summary>
        /// When the last refresh finished; null before the first sync.
        /// </summary>
        public DateTime? LastSync { get; set; }
        /// <summary>
        /// The next sync token of each calendar, by calendar id.
        /// </summary>
        public Dictionary<string, string> SyncTokenList { get; set; } = new Dictionary<string, string>();
    }
}
