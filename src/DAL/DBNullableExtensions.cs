/*
 * Turns nullable values and strings into parameter objects, returning DBNull.Value for null so the
 * database receives SQL NULL.
 */
using System;
using System.Data.SqlClient;

namespace DataLoader.Common.DAL
{
    public static class DBNullableExtensions
    {
        public static object ToDBValue<T>(this Nullable<T> value) where T : struct
        {
            if (value == null)
            {
                return DBNull.Value;
            }

            return value;
        }

        public static object ToDBValue(this string value)
        {
            return value ?? (object)DBNull.Value;
        }
    }
}
