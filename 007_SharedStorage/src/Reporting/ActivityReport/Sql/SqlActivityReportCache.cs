/*
 * Keeps in-memory LRU caches of common report groups, group lists and group ids so that repeated
 * lookups are served from memory. One update call stores a group under both its key hash and its
 * common id, so those two lookups stay in step; group lists and ids are cached on their own.
 * Getters return the cache's default on a miss, and EnableCache empties the group, list and id
 * caches.
 */
using System.Collections.Generic;
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared;
using Shared.Storage;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportCache : ICacheThings
    {
        /// <summary>
        /// The group, list and id caches are built with capacities of 1000 or 10000 and a
        /// ten-minute maxTimeSpan.
        /// </summary>
        private readonly LruCache<string, ActivityReportCommonGroup> _commonGroupCacheByKeyHash = new LruCache<string, ActivityReportCommonGroup>(1000, maxTimeSpan: System.TimeSpan.FromMinutes(10));
        private readonly LruCache<int, ActivityReportCommonGroup> _commonGroupCacheByCommonId = new LruCache<int, ActivityReportCommonGroup>(1000, maxTimeSpan: System.TimeSpan.FromMinutes(10));
        private readonly LruCache<int, ActivityReportCommonGroupList> _commonGroupListCacheByCommonId = new LruCache<int, ActivityReportCommonGroupList>(1000, maxTimeSpan: System.TimeSpan.FromMinutes(10));
        private readonly LruCache<ActivityReportCommonKey, int> _commonGroupIdCache = new LruCache<ActivityReportCommonKey, int>(10000, maxTimeSpan: System.TimeSpan.FromMinutes(10));
        private readonly LruCache<string, int> _reportIdCache = new LruCache<string, int>(10000, maxTimeSpan: System.TimeSpan.FromMinutes(1));

        public void UpdateCommonGroup(ActivityReportCommonGroup group)
        {
            _commonGroupCacheByKeyHash[group.CommonKey.KeyHash] = group;
            _commonGroupCacheByCommonId[group.CommonId] = group;
        }

        public void UpdateCommonGroupList(ActivityReportCommonGroupList groupList)
        {
            _commonGroupListCacheByCommonId[groupList.CommonId] = groupList;
        }

        public void UpdateCommonGroupId(ActivityReportCommonKey key, int commonId)
        {
           _commonGroupIdCache[key] = commonId;
        }

        public ActivityReportCommonGroupList GetCommonGroupListByCommonId(int commonId)
        {
            return _commonGroupListCacheByCommonId.GetValueOrDefault(commonId);
        }

        public ActivityReportCommonGroup GetCommonGroupByCommonId(int commonId)
        {
            return _commonGroupCacheByCommonId.GetValueOrDefault(commonId);
        }

        public ActivityReportCommonGroup GetCommonGroupByKeyHash(string keyHash)
        {
            return _commonGroupCacheByKeyHash.GetValueOrDefault(keyHash);
        }

        /// <summary>
        /// The bool result tells a miss apart from a stored id of 0, which a default-returning
        /// getter could not.
        /// </summary>
        public bool TryGetCommonGroupIdByKey(ActivityReportCommonKey key, out int groupId)
        {
            return _commonGroupIdCache.TryGetValue(key, out groupId);
        }

        /// <summary>
        /// After this clearing, later reads miss until the Update methods fill the entries again.
        /// </summary>
        public void EnableCache(bool enabled)
        {
            _commonGroupListCacheByCommonId.Clear();
            _commonGroupCacheByKeyHash.Clear();
            _commonGroupCacheByCommonId.Clear();
            _commonGroupIdCache.Clear();
        }
    }
}
