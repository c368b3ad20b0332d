// Stand-in for VNDBUtils, a library of the connector's maker that is not in this project:
// only the members the connector calls, written from its callers. The source database (SQL
// Server at the customer's) is served here from a SQLite file: server = folder, database = file name.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using Microsoft.Data.Sqlite;
using MqUtilsNET;

namespace VNDBUtils
{
    public interface IDataLoadable
    {
        bool Load(DataRow row);
    }

    public static class VNDataRow
    {
        /// <summary>
        /// The field as text, "" when absent or null.
        /// </summary>
        public static string Get(DataRow row, string field)
        {
            return row.Table.Columns.Contains(field) ? row[field].ToString() : "";
        }

        /// <summary>
        /// The field as a number, 0 when absent or empty.
        /// </summary>
        public static int GetL(DataRow row, string field)
        {
            string value = Get(row, field);

            return value == "" ? 0 : Convert.ToInt32(value);
        }
    }

    public class SQLStatement
    {
        public enum StatementType
        {
            Select
        }

        int _rangeFirst, _rangeLast;

        public string Select { get; set; } = "";
        public string From { get; set; } = "";
        public string Where { get; set; } = "";
        public string OrderBy { get; set; } = "";
        public string GroupBy { get; set; } = "";

        public SQLStatement(StatementType type)
        {
        }

        public string GetSQL()
        {
            string sql = "SELECT " + Select + " FROM " + From;

            if (!string.IsNullOrEmpty(Where))
            {
                sql += " WHERE " + Where;
            }

            if (!string.IsNullOrEmpty(GroupBy))
            {
                sql += " GROUP BY " + GroupBy;
            }

            if (!string.IsNullOrEmpty(OrderBy))
            {
                sql += " ORDER BY " + OrderBy;
            }

            if (_rangeLast > 0)
            {
                sql += " LIMIT " + (_rangeLast - _rangeFirst + 1) + " OFFSET " + (_rangeFirst - 1);
            }

            return sql;
        }

        /// <summary>
        /// The statement for the rows first..last (1-based, inclusive) ordered by keyField.
        /// </summary>
        public SQLStatement GetFetchRangeSQL(int first, int last, string keyField)
        {
            SQLStatement range = (SQLStatement)MemberwiseClone();

            range.OrderBy = keyField;
            range._rangeFirst = first;
            range._rangeLast = last;

            return range;
        }

        public override string ToString()
        {
            return GetSQL();
        }
    }

    public class SQLStatementBuilder
    {
        string _sql = "";
        List<string> _conditions = new List<string>();

        /// <summary>
        /// Conditions joined with AND.
        /// </summary>
        public string Where
        {
            get { return string.Join(" AND ", _conditions); }
        }

        public void Select(string field, string table, int top)
        {
            _sql = "SELECT " + field + " FROM " + table + " LIMIT " + top;
        }

        public string GetSQL()
        {
            return _sql;
        }

        public void AndToAllWhere(string where)
        {
            if (!string.IsNullOrEmpty(where))
            {
                _conditions.Add("(" + where + ")");
            }
        }

        public void AddNotLikeCondition(string field, string value, bool contains)
        {
            _conditions.Add(field + " NOT LIKE " + VNString.SurroundSingleQuote(contains ? "%" + value + "%" : value));
        }
    }

    /// <summary>
    /// The source database: the SQLite file database in the folder server.
    /// </summary>
    public class VNDataStore
    {
        public string DatabaseFullName { get; }

        public VNDataStore(string server, string database)
        {
            DatabaseFullName = Path.Combine(server, database);
        }

        /// <summary>
        /// Whether the database opens. It is never created.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                using (Open())
                {
                    return File.Exists(DatabaseFullName);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return false;
            }
        }

        public int GetCount(SQLStatement sql)
        {
            return GetRowCount(sql.GetSQL());
        }

        public int GetRowCount(string sql)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand("SELECT COUNT(*) FROM (" + sql + ") AS q", connection))
            {
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// The rows of sql in the first table, null on an error.
        /// </summary>
        public DataSet ExecuteQuery(string sql)
        {
            try
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    DataSet ds = new DataSet();

                    ds.Tables.Add("Table").Load(reader);

                    return ds;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return null;
            }
        }

        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = DatabaseFullName,
                Mode = SqliteOpenMode.ReadWrite
            }.ToString());

            connection.Open();

            return connection;
        }
    }

    public class TableComparisonResults
    {
        public int ChangedCount { get; set; }
        public List<string> IDsNotFound { get; set; } = new List<string>();
    }

    /// <summary>
    /// The rows of one range, written as ADO.NET XML and compared with the last data by key.
    /// </summary>
    public class VNDataTable
    {
        const string PROP_MERGE_TO_SID = "MergeToSID";

        public DataTable Table { get; }

        public VNDataTable(DataTable table)
        {
            Table = table;
        }

        /// <summary>
        /// Write the table with its schema; mergeToSID (keyField when null) is the key the importer merges rows on.
        /// </summary>
        public void SaveToADOXML(string file, string[] mergeToSID, string keyField)
        {
            Table.ExtendedProperties[PROP_MERGE_TO_SID] = string.Join(",", mergeToSID ?? new[] { keyField });

            Table.WriteXml(file, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Remove the entities equal to those of last; count the changed ones, list those not in last.
        /// </summary>
        public void CompareAndRemoveUnchanged(DataTable last, string keyField, string[] exclude, out TableComparisonResults results)
        {
            results = new TableComparisonResults();

            foreach (string id in Table.Rows.Cast<DataRow>().Select(r => VNDataRow.Get(r, keyField)).Distinct().ToList())
            {
                if (!CompareEntity(id, last, keyField, exclude, results))
                {
                    results.IDsNotFound.Add(id);
                }
            }
        }

        /// <summary>
        /// The same comparison for ids against each existing file; ids found in no file stay and are listed.
        /// </summary>
        public void SearchRowsInFiles(string[] files, List<string> ids, string keyField, string[] exclude, ref TableComparisonResults results)
        {
            List<string> notFound = new List<string>(ids);
            TableComparisonResults found = results;

            foreach (string file in files.Where(f => f != null && File.Exists(f)))
            {
                DataTable last = XML.XMLADOFileToDataSet(file).Tables[0];

                notFound.RemoveAll(id => CompareEntity(id, last, keyField, exclude, found));
            }

            results.IDsNotFound.AddRange(notFound);
        }

        /// <summary>
        /// Whether the entity is in last; its rows are removed when they are equal but for the exclude columns.
        /// </summary>
        private bool CompareEntity(string id, DataTable last, string keyField, string[] exclude, TableComparisonResults results)
        {
            DataRow[] lastRows = RowsOf(last, keyField, id);

            if (lastRows.Length == 0)
            {
                return false;
            }

            DataRow[] rows = RowsOf(Table, keyField, id);
            string[] columns = Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Except(exclude).ToArray();

            if (rows.Length == lastRows.Length &&
                Enumerable.Range(0, rows.Length).All(i => columns.All(c => VNDataRow.Get(rows[i], c) == VNDataRow.Get(lastRows[i], c))))
            {
                foreach (DataRow row in rows)
                {
                    Table.Rows.Remove(row);
                }
            }
            else
            {
                results.ChangedCount++;
            }

            return true;
        }

        private static DataRow[] RowsOf(DataTable table, string keyField, string id)
        {
            return table.Rows.Cast<DataRow>().Where(r => VNDataRow.Get(r, keyField) == id).ToArray();
        }
    }
}
