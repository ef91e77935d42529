using System.Collections.Generic;

namespace Brabefen.Cloud.Platform.Box.Contracts
{
    public class StreamResult
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public StreamResult()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="chunkSize">Chunk size as int.</param>
        /// <param name="nextStreamPosition">Next Stream Position as string.</param>
        public StreamResult(int chunkSize, string nextStreamPosition)
        {
            ChunkSize = chunkSize;
            NextStreamPosition = nextStreamPosition;
            UserEvents =  new List<UserEvent>();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="chunkSize">Chunk size as int.</param>
        /// <param name="nextStreamPosition">NextStreamPosition as string.</param>
        /// <param name="userEvents">List of UserEvents.</param>
        public StreamResult(int chunkSize, string nextStreamPosition, List<UserEvent> userEvents)
        {
            ChunkSize = chunkSize;
            NextStreamPosition = nextStreamPosition;
            UserEvents = userEvents;
        }

        public int ChunkSize { get; set; }
        public string NextStreamPosition { get; set; }
        public List<UserEvent> UserEvents { get; set; }
    }
}
