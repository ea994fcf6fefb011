// Stand-in for the engine's utility that maps query results onto objects.
using System;
using System.Collections.Generic;
using System.Data;

namespace EVBERO.Utilities
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// One new T a row, each property set from the column of its name; DBNull stays default.
        /// </summary>
        public static List<T> ToList<T>(this DataTable table) where T : new()
        {
            List<T> list = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                T item = new T();
                foreach (var property in typeof(T).GetProperties())
                {
                    if (table.Columns.Contains(property.Name) && row[property.Name] != DBNull.Value)
                    {
                        property.SetValue(item, Convert.ChangeType(row[property.Name], property.PropertyType));
                    }
                }
                list.Add(item);
            }
            return list;
        }
    }
}
