/*
 * Deserializes a Moves timeline's XML text data and carries its credential and Moves data into a
 * property dictionary unchanged.
 */
using Oblatix.CyveTor.Shared.Xml;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.Moves;
using System;
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.Moves
{
    public static class MovesHelper
    {
        public const string SourceType = "CyveTor/Moves";

        public static bool MigrateTargetValues(string textData, out Dictionary<string, Object> properties)
        {
            var xmlSerializer = new MemoryXmlSerializer<MovesTextData>();
            var movesTextData = xmlSerializer.Deserialize(textData);

            // Both values are stored as whatever objects the deserializer produced, null included.
            properties = new Dictionary<string, object>
            {
                { "Credential", movesTextData.Credential },
                { "MovesData", movesTextData.MovesData }
            };

            return true;
        }
    }
}
