using System;
using System.Linq;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Encryption;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Server
{
    public static class ServerHelper
    {
        /// <summary>
        /// Returns the source id of the primary server (the one whose password is the storage
        /// user's, null when none is) and one settings entry per source server. A server keeps the
        /// target id it was given on an earlier call.
        /// </summary>
        public static Tuple<int?, SettingsServerDto[]> CreateSettingsServerDtos(SourceDatabaseReader sourceDatabaseReader,
            IPasswordEncryptor passwordEncryptor, MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            var servers = sourceDatabaseReader.EnumerateServers(cancellationToken).ToArray();
            var dtos = servers.Select(server =>
            {
                if (!migrationInfo.SourceServerIdToTargetServerIdMap.TryGetValue(server.ServerId, out var targetServerId))
                {
                    targetServerId = Guid.NewGuid().ToString("N");
                    migrationInfo.SourceServerIdToTargetServerIdMap.Add(server.ServerId, targetServerId);
                }

                return new SettingsServerDto
                {
                    Id = targetServerId,
                    Url = server.Url,
                    Username = server.Username,
                    Password = server.Password,
                    SyncTagsFromServer = server.SyncTagsFromServer,
                    ApproveServerTagsType = server.ApproveServerTagsType,
                };
            }).ToArray();
            var primaryServer = servers.FirstOrDefault(s => passwordEncryptor.Decrypt(s.Password) == migrationInfo.StorageUserPassword);
            return Tuple.Create(primaryServer?.ServerId, dtos);
        }
    }
}
