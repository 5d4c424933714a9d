using System;
using System.Collections.Generic;

namespace Sqlite {
    public static class SqliteTypeConverter {
    	
        static Dictionary<Type, SqliteTypeMap> type_maps = new Dictionary<Type, SqliteTypeMap>() {
            { typeof(byte[]), new SqliteTypeMap(){ColumnType = "BLOB"}},
            { typeof(string), new SqliteTypeMap(){ColumnType = "TEXT"}},
            { typeof(Uri), new SqliteTypeMap(){ColumnType = "TEXT"}},
            { typeof(bool), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(SByte), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(Byte), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(Int16), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(UInt16), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(Int32), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(UInt32), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(Int64), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(UInt64), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(float), new SqliteTypeMap(){ColumnType = "FLOAT"}},
            { typeof(double), new SqliteTypeMap(){ColumnType = "FLOAT"}},
            { typeof(DateTime), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(TimeSpan), new SqliteTypeMap(){ColumnType = "INTEGER"}},
            { typeof(bool?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(SByte?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(Byte?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(Int16?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(UInt16?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(Int32?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(UInt32?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(Int64?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(UInt64?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(float?), new SqliteTypeMap(){ColumnType = "FLOAT NULL"}},
            { typeof(double?), new SqliteTypeMap(){ColumnType = "FLOAT NULL"}},
            { typeof(DateTime?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}},
            { typeof(TimeSpan?), new SqliteTypeMap(){ColumnType = "INTEGER NULL"}}
        };
        
        internal static IDictionary<Type, SqliteTypeMap> TypeMaps { get { return type_maps; } }
        
        /// <summary>
        /// Register a type converter to/from CLR/SQL.
        /// </summary>
        /// <param name='type'>
        /// The type to register
        /// </param>
        /// <param name='sqliteColumnType'>
        /// The whole SQL type, including geometry information such as "TEXT" and "VARCHAR(8)"
        /// </param>
        public static void RegisterSqliteColumnType (this Type type, SqliteTypeMap sqliteColumnType)
        {
            type_maps [type] = sqliteColumnType;
        }
        
        /// <summary>
        /// Gets the type of the equivalent Sqlite type from the type.
        /// </summary>
        /// <returns>
        /// The SQL column type.
        /// </returns>
        /// <remarks>
        /// Custom types need to be registered with <see cref="RegisterSqliteColumnType" />.
        /// </remarks>
        /// <param name='type'>
        /// Type To translate.
        /// </param>
        /// <exception cref='Exception'>
        /// When the type is not registered, is not an enumerator and is not otherwise natively support this exception will be raised.
        /// </exception>
        public static string GetSqliteColumnType (this Type type)
        {
            SqliteTypeMap map;
            if (type_maps.TryGetValue (type, out map))
                return map.ColumnType;
            if (type.IsEnum)
                return "INTEGER";
            throw new Exception (string.Format("The type {0} cannot be bound to a database column.", type.Name));
        }
    }
    
    public struct SqliteTypeMap {
        public string ColumnType { get; set; }
        public Func<Type, string, object> FromSqliteText { get; set; }
        public Func<object, string> ToSqliteText { get; set; }
    }
}
