/*
 * Plain data holders. A Chunk pairs a Close flag with a Cursor, and a Cursor pairs a session
 * identifier with a long offset; the values are set and read by callers.
 */
using System;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Models
{
    public class Chunk
    {
        private Boolean _close;

        public Boolean Close
        {
            get { return this._close; }
            set { this._close = value; }
        }

        /// <summary>
        /// The cursor stays null until a caller assigns one.
        /// </summary>
        private Cursor _cursor;

        public Cursor Cursor
        {
            get { return this._cursor; }
            set { this._cursor = value; }
        }
    }

    public class Cursor
    {
        public Cursor()
        {
        }

        private String _sessionId;

        public String SessionId
        {
            get { return this._sessionId; }
            set { this._sessionId = value; }
        }

        /// <summary>
        /// For a new Cursor, Offset starts at 0 and SessionId starts as null.
        /// </summary>
        private long _offset;

        public long Offset
        {
            get { return this._offset; }
            set { this._offset = value; }
        }
    }
}
