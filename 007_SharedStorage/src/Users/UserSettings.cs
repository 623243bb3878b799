/*
 * Holds one owner's settings, including an array of tag key shortcuts. Each shortcut binds a
 * single digit key to a display name, notes, colour and billable flag, and can check its own
 * required fields.
 */
using System;
using CyveTor.Storage;

namespace Shared.Storage.Users
{
    public class UserSettings
    {
        // ctor for serialization support
        public UserSettings() { }

        public int OwnerId { get; set; }

        public RandomSequence Timestamp { get; set; }

        /// <summary>
        /// The array may be null or may hold invalid entries, because nothing here checks them.
        /// </summary>
        public TagKeyShortcut[] TagKeyShortcuts { get; set; }
    }

    public class TagKeyShortcut
    {
        // ctor for serialization support
        public TagKeyShortcut() {}

        public char Key { get; set; }
        public string DisplayName { get; set; }
        public string Notes { get; set; }
        public string Color { get; set; }
        public bool isBillable { get; set; }

        /// <summary>
        /// A shortcut is valid only with a digit key from '0' to '9' and a display name and colour
        /// that are not blank. For example, Key 'a' returns false, while Notes and isBillable are
        /// never checked.
        /// </summary>
        public bool IsValid()
        {
            if (Key < '0' || Key > '9')
                return false;

            if (String.IsNullOrWhiteSpace(DisplayName))
                return false;

            if (String.IsNullOrWhiteSpace(Color))
                return false;

            return true;
        }
    }
}
