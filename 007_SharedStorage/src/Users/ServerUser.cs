using System;
using CyveTor.Storage;

namespace Shared.Storage.Users
{
    /// <summary>
    /// A user account stored as a document. UserId, Timestamp and UpdatedUtcTime are filled from
    /// document metadata, not the serialized body.
    /// </summary>
    public class ServerUser
    {
        // ctor for serialization support
        public ServerUser() { }

        /// <summary>
        /// Zero means not yet stored.
        /// </summary>
        public int UserId { get; set; }

        public string UserType { get; set; }

        public string UserKey { get; set; }

        public string Username { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// A ServerUserStatus value; null when the status is not known.
        /// </summary>
        public int? ActiveStatus { get; set; }

        public bool MarkedAsDeleted { get; set; }

        public RandomSequence Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }
    }
}
