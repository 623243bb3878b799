/*
 * Matches a command-line argument name against a key, ignoring case, and passes the value to a
 * setter only when the validator accepts it.
 */
using System;

namespace CyveTor.Client.Win.Migrator.Commands
{
    public static class CommandArgumentHelper
    {
        public static bool TryParse(
            string arg,
            string value,
            string key,
            Func<string, bool> set)
        {
            // Here the single delegate both validates and stores the value, so its return value
            // alone decides the result.
            return TryParse(arg, value, key, set, _ => { });
        }

        public static bool TryParse(
            string arg,
            string value,
            string key,
            Func<string, bool> isValid,
            Action<string> set)
        {
            if (arg.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                if (isValid(value))
                {
                    set(value);
                    return true;
                }
            }

            return false;
        }
    }
}
