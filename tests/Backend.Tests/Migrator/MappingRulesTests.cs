using CyveTor.Client.Win.Migrator.Commands.Migrate;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ServerTimeline;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource.ServerTags;
using Xunit;

namespace Backend.Tests.Migrator
{
    public class MappingRulesTests
    {
        [Fact]
        public void ServerTimelinePointsAtTheTargetServerOnlyWhenItsServerWasMigrated()
        {
            var migrationInfo = new MigrationInfo();
            migrationInfo.SourceServerIdToTargetServerIdMap.Add(1, "target-server");

            Assert.True(ServerTimelineHelper.MigrateTargetValues(ServerTimeline("1;team"), out var key, out var address, migrationInfo));
            Assert.Equal(("team", "target-server;team"), (key, address));
            Assert.False(ServerTimelineHelper.MigrateTargetValues(ServerTimeline("2;team"), out _, out _, migrationInfo));
        }

        [Fact]
        public void ServerTagSourceIsKeptOnlyForThePrimaryServer()
        {
            var migrationInfo = new MigrationInfo();
            migrationInfo.SetPrimaryServer(1);

            Assert.NotNull(ServerTagsHelper.MigrateDocument(ServerTagSource(1), migrationInfo));
            Assert.Null(ServerTagsHelper.MigrateDocument(ServerTagSource(2), migrationInfo));
        }

        private static SourceTimeline ServerTimeline(string sourceAddress)
        {
            return new SourceTimeline(3, "CyveTor/Tags", "Team", 3, "CyveTor/Generic/GroupList", ServerTimelineHelper.SourceType, sourceAddress, 0, null);
        }

        private static SourceTagSourceInstanceDocument ServerTagSource(int serverId)
        {
            return new SourceTagSourceInstanceDocument { ServiceProviderId = "serverTags", SerializedSettings = "{\"ServerId\":" + serverId + "}" };
        }
    }
}
