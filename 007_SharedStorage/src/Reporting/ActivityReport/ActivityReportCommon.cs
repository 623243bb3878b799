/*
 * Models shared report groups and group lists and the key that identifies them. The two Create
 * factories map a positional database row array onto a new instance and build the key from columns
 * 1 and 2. The key compares by a group-type byte plus a key hash string, and it can also be built
 * from a ReportGroup or a ReportGroupList.
 */
using Oblatix.CyveTor.Shared;
using CyveTor.Storage;

namespace Shared.Storage.Reporting.ActivityReport
{    
    public class ActivityReportCommonGroup
    {
	    public int CommonId { get; set; }
	    public ActivityReportCommonKey CommonKey { get; set; }
	    public string GroupType { get; set; }
	    public string Key { get; set; }
	    public string Name { get; set; }
	    public string Color { get; set; }
	    public byte[] Icon16 { get; set; }
	    public byte[] Icon32 { get; set; }
	    public bool? IsBillable { get; set; }

        //Use this to generate object from DB result
        public static ActivityReportCommonGroup Create(object[] values)
        {
            // Index 0 is the id and indexes 1 and 2 are the key parts. The as casts yield null for
            // a value of another type, such as a DB null, rather than throwing.
            return new ActivityReportCommonGroup
            {
                CommonId = values[0].AsInt32(),
                CommonKey = new ActivityReportCommonKey(values[1].AsByte(), values[2] as string),
                GroupType = values[3] as string,
                Key = values[4] as string,
                Name = values[5] as string,
                Color = values[6] as string,
                Icon16 = values[7] as byte[],
                Icon32 = values[8] as byte[],
                IsBillable = values[9] as bool?
            };
        }
    }

    public class ActivityReportCommonGroupList
    {
        public int CommonId { get; set; }
        public ActivityReportCommonKey CommonKey { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool? IsBillable { get; set; }

        //Use this to generate object from DB result
        public static ActivityReportCommonGroupList Create(object[] r)
        {
            // The key uses the same layout as in the group factory. Key, Name, Color and
            // IsBillable follow at indexes 3 to 6.
            return new ActivityReportCommonGroupList
            {
                CommonId = r[0].AsInt32(),
                CommonKey = new ActivityReportCommonKey(r[1].AsByte(), r[2] as string),
                Key = r[3] as string,
                Name = r[4] as string,
                Color = r[5] as string,
                IsBillable = r[6] as bool?
            };
        }
    }

    public class ActivityReportCommonKey
    {
        public ActivityReportCommonKey(byte reportGroupType, string keyHash)
        {
            ReportGroupType = reportGroupType;
            KeyHash = keyHash;
        }

        /// <summary>
        /// Throws NullReferenceException if group is null, because its members are read before the
        /// body runs.
        /// </summary>
        public ActivityReportCommonKey(ReportGroup group) : this(group.ReportGroupType, group.KeyHash)
        {
            
        }
        public ActivityReportCommonKey(ReportGroupList groupList) : this(groupList.ReportGroupType, groupList.KeyHash)
        {
            
        }

        public byte ReportGroupType { get; }
        public string KeyHash { get; }
        public override bool Equals(object obj)
        {
            return Equals(obj as ActivityReportCommonKey);
        }

        protected bool Equals(ActivityReportCommonKey other)
        {

            // string.Equals compares ordinally and treats two null hashes as equal.
            return other != null && ReportGroupType == other.ReportGroupType && string.Equals(KeyHash, other.KeyHash);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Equal keys give equal hashes, and unchecked lets the multiplication wrap.
                // Example: type 2 gives 794, which is XORed with the hash of KeyHash, or with 0
                // when KeyHash is null.
                return (ReportGroupType*397) ^ (KeyHash?.GetHashCode() ?? 0);
            }
        }
    }
}
