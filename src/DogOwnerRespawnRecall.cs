/*
 * Remembers one pending recall for one owner id, and a new Request replaces any earlier one. Ready
 * turns true once that owner is alive, done loading, grounded, not swimming and not aboard.
 */
namespace ValheimAICompanion
{
    internal sealed class DogOwnerRespawnRecall
    {
        private long ownerId;
        private bool pending;

        internal void Request(long id)
        {
            ownerId = id;
            pending = true;
        }

        internal bool IsPending(long id) => pending && ownerId == id;

        internal bool Ready(long id, bool alive, bool loading, bool grounded, bool swimming, bool aboard)
        {
            return IsPending(id) && alive && !loading && grounded && !swimming && !aboard;
        }

        internal void Reset()
        {
            pending = false;
            ownerId = 0L;
        }
    }
}
