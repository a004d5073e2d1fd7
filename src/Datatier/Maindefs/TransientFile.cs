/*
 * Describes a file tracked by identifier, with a state, a pending-delete flag and a creation time
 * stamped in the constructor; OrderItemPhoto adds an order item id.
 */
namespace MauiRouteApp.Datatier.Maindefs {
    
    public class TransientFile
    {
        public TransientFile()
        {
            this.CreatedTimestamp = Utils.NowMilliseconds();
        }

        /// <summary>
        /// Setting true switches State, while false leaves it as is, so IsLocal = false keeps a
        /// queued file queued.
        /// </summary>
        public bool IsLocal { get => State == TransientFileState.Local; set => State = value ? TransientFileState.Local : State; }
        public bool IsQueued { get => State == TransientFileState.Queued; set => State = value ? TransientFileState.Queued : State; }
        public bool IsRemote { get => State == TransientFileState.Remote; set => State = value ? TransientFileState.Remote : State; }
        public bool IsPendingDelete;
        public string Identifier;
        public TransientFileState State;
        public long CreatedTimestamp;
    }

    public class OrderItemPhoto : TransientFile
    {
        public string OrderItemId = Constants.nullID;
    }

}
