// Stand-in for the host CRM's data sets (SuperData): a query built from select fields, joins, a where
// clause and an order, run on the stand-in database. The T-SQL pieces the plug-in writes are turned
// into SQLite: ISNULL, dbo., STUFF(... FOR XML PATH('')) lists and COL_LENGTH.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RE7Host;

namespace Eltelix.PIA.RE7.SuperData7_2
{
    public class CSuperData
    {
        readonly SessionContext session;

        internal CSuperData(SessionContext session)
        {
            this.session = session;
        }

        public CDataSets DataSets { get { return new CDataSets(session); } }
    }

    public class CDataSets
    {
        readonly SessionContext session;

        internal CDataSets(SessionContext session)
        {
            this.session = session;
        }

        public CDataSet Add(string name, sudRecordsetFlags flags, ref string key)
        {
            return new CDataSet(session);
        }
    }

    public class CDataSet
    {
        readonly SessionContext session;
        List<object[]> rows = new List<object[]>();
        int position;

        internal CDataSet(SessionContext session)
        {
            this.session = session;
            SQLBuilder = new SQLBuilder();
        }

        public SQLBuilder SQLBuilder { get; private set; }

        public void OpenDataSet()
        {
            rows = session.Store.Table(session.Store.Command(SQLBuilder.ToSql(), SQLBuilder.Parameters.Cast<object>().ToArray()));
            position = 0;
        }

        public bool Eof { get { return position >= rows.Count; } }

        public bool MoveNext2()
        {
            position++;
            return !Eof;
        }

        public dynamic this[int ordinal]
        {
            get { return rows[position][ordinal]; }
        }

        public void closeDS()
        {
            rows.Clear();
        }
    }

    public class SQLBuilder
    {
        readonly List<string> fields = new List<string>();
        readonly List<string> joins = new List<string>();
        string from;
        internal readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();

        public string Where { get; set; }

        public string sOrderBy { get; set; }

        public void AddOneSelectField(string field, string alias)
        {
            fields.Add(string.IsNullOrEmpty(alias) ? field : field + " AS " + alias);
        }

        /// <summary>
        /// Joins table2 to table1; the first join's table1 is the FROM table. A missing alias uses the
        /// table's name. Extra conditions may ride in column2.
        /// </summary>
        public void AddOneJoin(string table1, string column1, string table2, string column2, sudBuildSQLJoinTypes joinType,
            object alias1, object alias2, bool flag1, bool flag2)
        {
            string name1 = alias1 as string ?? table1, name2 = alias2 as string ?? table2;
            if (from == null)
            {
                from = alias1 is string ? table1 + " " + alias1 : table1;
            }
            joins.Add(string.Format("{0} JOIN {1}{2} ON {3}.{4} = {5}.{6}", joinType == sudBuildSQLJoinTypes.INNERJOIN ? "INNER" : "LEFT",
                table2, alias2 is string ? " " + alias2 : "", name1, column1, name2, column2));
        }

        /// <summary>
        /// A value the where clause names as @name.
        /// </summary>
        public void AddParameter(string name, object value)
        {
            Parameters.Add(new KeyValuePair<string, object>(name, value));
        }

        /// <summary>
        /// Without joins, the FROM table is the table of the first qualified select field.
        /// </summary>
        internal string ToSql()
        {
            var table = from ?? fields.Select(f => Regex.Match(f, @"^([A-Za-z_]\w*)\.\w+$")).Where(m => m.Success).Select(m => m.Groups[1].Value).FirstOrDefault();
            string sql = "SELECT " + string.Join(", ", fields) + (table == null ? "" : " FROM " + table) + (joins.Count > 0 ? " " + string.Join(" ", joins) : "")
                + (string.IsNullOrEmpty(Where) ? "" : " WHERE " + Where) + (string.IsNullOrEmpty(sOrderBy) ? "" : " ORDER BY " + sOrderBy);
            sql = Regex.Replace(sql, @"\(select\s+STUFF\(\(select\s+'([^']*)'\s*\+\s*(.+?)\s+from\s+(.+?)\s+for\s+xml\s+path\(''\),\s*type\)\.value\('\.',\s*'VARCHAR\(max\)'\),\s*1,\s*\d+,\s*''\)\)",
                "(select group_concat(x, '$1') from (select $2 as x from $3))", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"COL_LENGTH\(\s*('[^']*')\s*,\s*('[^']*')\s*\)", "(SELECT 1 FROM pragma_table_info($1) WHERE name = $2)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bISNULL\(", "IFNULL(", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
        }
    }
}
