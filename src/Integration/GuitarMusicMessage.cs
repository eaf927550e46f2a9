/*
 * Network message saying which track a player's item plays or that it stopped, with a Copy method
 * and the checks applied to received messages.
 */
using System;

namespace MimesisPowerUps.Integration
{
    [Serializable]
    public sealed class GuitarMusicMessage
    {
        /// <summary>
        /// Largest sequence accepted, equal to 2^53 − 1; NextSequence in the controller wraps back
        /// to 1 after reaching it.
        /// </summary>
        public const long MaxSequence = 9007199254740991L;
        public string EventId;
        public string StreamId;
        public long ItemId;
        public string TrackId;
        public bool Playing;
        public long Sequence;

        public GuitarMusicMessage Copy()
        {
            return new GuitarMusicMessage
            {
                EventId = EventId,
                StreamId = StreamId,
                ItemId = ItemId,
                TrackId = TrackId,
                Playing = Playing,
                Sequence = Sequence
            };
        }

        public static bool IsValid(GuitarMusicMessage message)
        {
            // Event and stream IDs must each be a 32-character "N"-format Guid that is not
            // Guid.Empty.
            if (message == null || message.ItemId <= 0 || message.Sequence <= 0 || message.Sequence > MaxSequence
                || message.EventId == null || message.EventId.Length != 32) return false;
            Guid eventId;
            if (!Guid.TryParseExact(message.EventId, "N", out eventId) || eventId == Guid.Empty) return false;
            Guid stream;
            if (message.StreamId == null || message.StreamId.Length != 32
                || !Guid.TryParseExact(message.StreamId, "N", out stream) || stream == Guid.Empty) return false;
            // Stop messages may leave TrackId empty; any other message needs 64 lowercase hex
            // characters, the form GuitarTrackCatalog.Hex gives a SHA-256 hash.
            if (!message.Playing && string.IsNullOrEmpty(message.TrackId)) return true;
            if (message.TrackId == null || message.TrackId.Length != 64) return false;
            foreach (char c in message.TrackId)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
    }
}
