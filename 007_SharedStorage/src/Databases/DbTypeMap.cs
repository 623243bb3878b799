using System;
using System.Collections.Generic;
using System.Data;

namespace Shared.Storage.Databases
{
    public static class DbTypeMap
    {
        private static readonly Dictionary<Type, DbType> _dbTypeByType = new Dictionary<Type, DbType>
        {
            { typeof(string), DbType.String },
            { typeof(int), DbType.Int32 },
            { typeof(long), DbType.Int64 },
            { typeof(short), DbType.Int16 },
            { typeof(byte), DbType.Byte },
            { typeof(bool), DbType.Boolean },
            { typeof(double), DbType.Double },
            { typeof(float), DbType.Single },
            { typeof(decimal), DbType.Decimal },
            { typeof(DateTime), DbType.DateTime },
            { typeof(DateTimeOffset), DbType.DateTimeOffset },
            { typeof(Guid), DbType.Guid },
            { typeof(byte[]), DbType.Binary },
        };

        /// <summary>
        /// Nullable types map as their underlying type and enums as their underlying integer; an
        /// unknown or null type gives Object.
        /// </summary>
        public static DbType GetDbType(Type type)
        {
            if (type == null)
                return DbType.Object;

            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                type = Enum.GetUnderlyingType(type);

            return _dbTypeByType.TryGetValue(type, out var dbType) ? dbType : DbType.Object;
        }
    }
}
