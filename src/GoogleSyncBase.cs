using System;

namespace GoogleLib.Service
{
    /// <summary>
    /// Sync Task Base Class
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SyncItem<T> {
        public T Task { get; set; }
        /// <summary>
        /// Reference that ties this item to its SyncResult.Ref.
        /// </summary>
        public string TaskRef { get; set; }
    }
    /// <summary>
    /// Generic Sync Result
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SyncResult<T>
    {
        public string Ref { get; set; }
        /// <summary>
        /// Position of the item in the submitted batch.
        /// </summary>
        public int Index { get; set; }
        public T Item { get; set; }
        /// <summary>
        /// Set when the request for this item failed; Status carries the batch outcome.
        /// </summary>
        public Google.Apis.Requests.RequestError Error { get; set; }
        public string Message { get; set; }
        public BatchStatusCode Status { get; set; }
    }
    /// <summary>
    /// Generic Sync Object
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SyncObject<T> : SyncResult<T> { }
}
