/*
 * Runs SQL Server stored procedures over one SqlConnection, taking their parameters from an XML
 * string of Row elements, each holding Param elements whose attributes give DbType, Name,
 * Direction, Size, Precision and Scale and whose text gives the value. ToParameters turns one Row
 * into a Parameters list. SelectData fills a DataSet using the first Row, while Run calls the
 * procedure once per Row and writes output values back into the same Param nodes, returning the
 * XML through the ref argument. CreateCommand is the shared step: it binds the connection, the
 * timeout and the parameters, then raises SetParameters so a subscriber can adjust each command.
 * Callers set SystemCode to a connection string and call ConnectionOpen before any query or
 * execute call, and Dispose releases the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace DINS.Library
{
    /// <summary>
    /// 파라메터 값의 형태 (Data : 형식에 맞춘 값, Character : 문자열 그대로)
    /// </summary>
    public enum ParameterTypeEnum
    {
        Data,
        Character
    }

    /// <summary>
    /// 한 행의 파라메터 (이름으로 찾는다)
    /// </summary>
    public class Parameters : List<SqlParameter>
    {
        /// <summary>
        /// Returns the first parameter whose ParameterName equals name exactly, with case and any
        /// '@' included, or null when none matches.
        /// </summary>
        public SqlParameter this[string name]
        {
            get { return Find(p => p.ParameterName == name); }
        }
    }

    /// <summary>
    /// 형태별 파라메터 행 모음
    /// </summary>
    public class ParametersCollectionAssembly : Dictionary<ParameterTypeEnum, List<Parameters>>
    {
        /// <summary>
        /// Hides the Dictionary indexer so a missing type gives null instead of a
        /// KeyNotFoundException; code that holds the object as a plain Dictionary still gets the
        /// throwing base indexer.
        /// </summary>
        public new List<Parameters> this[ParameterTypeEnum type]
        {
            get
            {
                List<Parameters> rows;
                TryGetValue(type, out rows);
                return rows;
            }
        }
    }

    /// <summary>
    /// Carries no data; handlers work on the command passed beside it.
    /// </summary>
    public class SetParametersEventArgs : EventArgs
    {
    }

    public delegate void SetParametersEventHandler(SqlCommand command, SetParametersEventArgs e);

    /// <summary>
    /// 저장 프로시저 호출 (System.Data.SqlClient)
    /// </summary>
    public class DatabaseProcess : IDisposable
    {
        private SqlConnection _conn;

        /// <summary>
        /// Used as the connection string in ConnectionOpen.
        /// </summary>
        public string SystemCode { get; set; }
        /// <summary>
        /// Seconds, copied onto every command in CreateCommand; 30 unless changed.
        /// </summary>
        public int DBCommandTimeOut { get; set; }

        /// <summary>
        /// Raised once per command after the XML parameters are added, so a handler can change or
        /// add parameters before the command runs.
        /// </summary>
        public event SetParametersEventHandler SetParameters;

        public DatabaseProcess()
        {
            DBCommandTimeOut = 30;
        }

        public void ConnectionOpen()
        {
            _conn = new SqlConnection(SystemCode);
            _conn.Open();
        }

        public void ConnectionClose()
        {
            if (_conn != null)
                _conn.Close();
        }

        public void Dispose()
        {
            if (_conn != null)
                _conn.Dispose();
            // With _conn null, a second Dispose does nothing and ConnectionClose becomes a no-op.
            _conn = null;
        }

        #region 조회
        public int SelectData(DataSet ds, string tableName, string spName, string parameter)
        {
            // Example: with tables "Table" and "A" already in ds and no tableName, Contains is
            // true and Count is 2, so the result goes into "Table2".
            string name = string.IsNullOrEmpty(tableName) ? "Table" : tableName;
            if (ds.Tables.Contains(name))
                name += ds.Tables.Count;

            try
            {
                // Only the first Row of the XML is used; with no Row, or a null or empty string,
                // the command gets no parameters.
                using (SqlCommand cmd = CreateCommand(spName, Rows(parameter, ParameterTypeEnum.Data).FirstOrDefault()))
                {
                    // Fill returns the number of rows added; a procedure that returns several
                    // result sets adds tables named name, name1, name2 and so on.
                    return new SqlDataAdapter(cmd).Fill(ds, name);
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is wrapped with the procedure name; XML and format errors from
                // building the parameters pass through unchanged.
                throw new Exception("[DatabaseProcess] " + spName + " 조회중 오류가 발생했습니다.", ex);
            }
        }
        #endregion

        #region 저장/실행
        // 행마다 입력 프로시저를 호출하고 저장한 행 수를 돌려준다.
        public int SaveData(string insertSP, string deleteSP, string updateSP, string parameter)
        {
            return SaveDataOut(insertSP, deleteSP, updateSP, ref parameter);
        }

        public int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter)
        {
            int count = 0;
            // The lambda runs once per Row before that row's call, so count ends equal to the
            // number of Row elements; if a call fails, Run throws and no count is returned.
            Run(ref parameter, row => { count++; return insertSP; });
            return count;
        }

        public int Execute(string spName, string parameter)
        {
            return ExecuteOut(spName, ref parameter);
        }

        public int ExecuteOut(string spName, ref string parameter)
        {
            // Returns the sum of ExecuteNonQuery results over all rows; a procedure that reports
            // no row counts contributes -1 per row.
            return Run(ref parameter, row => spName);
        }

        // 행마다 프로시저를 실행하고 출력 파라메터 값을 XML 에 되돌려 쓴다.
        private int Run(ref string parameter, Func<XElement, string> spOf)
        {
            int affected = 0;
            XElement root = Parse(parameter);
            // Null or empty XML runs nothing, returns 0 and leaves the caller's string unchanged.
            if (root == null)
                return 0;

            foreach (XElement row in root.Elements("Row"))
            {
                string spName = spOf(row);
                // The parameters are kept in prms so their output values can be read after the
                // command is disposed.
                Parameters prms = ToParameters(row, ParameterTypeEnum.Data);
                try
                {
                    using (SqlCommand cmd = CreateCommand(spName, prms))
                    {
                        affected += cmd.ExecuteNonQuery();
                        // Detaches the parameters from the command before it is disposed; the
                        // values the call set stay on the objects in prms.
                        cmd.Parameters.Clear();
                    }
                }
                catch (SqlException ex)
                {
                    throw new Exception("[DatabaseProcess] " + spName + " 실행중 오류가 발생했습니다.", ex);
                }

                // nodes[i] lines up with prms[i] because ToParameters makes one parameter per
                // Param element in document order; parameters added by a SetParameters handler are
                // not in prms and are never written back.
                List<XElement> nodes = row.Elements("Param").ToList();
                for (int i = 0; i < prms.Count; i++)
                {
                    // InputOutput, Output and ReturnValue parameters all get their value written
                    // back as text through ToText.
                    if (prms[i].Direction != ParameterDirection.Input)
                        nodes[i].Value = ToText(prms[i].Value);
                }
            }

            // The caller's string is replaced by the updated XML serialized without indentation.
            parameter = root.ToString(SaveOptions.DisableFormatting);
            return affected;
        }

        private SqlCommand CreateCommand(string spName, Parameters prms)
        {
            // Uses whatever _conn holds; before ConnectionOpen it is null and executing the
            // command throws.
            SqlCommand cmd = new SqlCommand(spName, _conn);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = DBCommandTimeOut;
            if (prms != null)
                cmd.Parameters.AddRange(prms.ToArray());

            if (SetParameters != null)
                SetParameters(cmd, new SetParametersEventArgs());

            return cmd;
        }
        #endregion

        #region XML 파라메터
        public ParametersCollectionAssembly XMLtoParametersCollectionAssembly(string parameter, ParameterTypeEnum type)
        {
            ParametersCollectionAssembly _pas = new ParametersCollectionAssembly();
            // Holds exactly one key, type, whose list has one Parameters per Row; null or empty
            // XML gives an empty list.
            _pas.Add(type, Rows(parameter, type).ToList());
            return _pas;
        }

        private static XElement Parse(string parameter)
        {
            return string.IsNullOrEmpty(parameter) ? null : XElement.Parse(parameter);
        }

        private static IEnumerable<Parameters> Rows(string parameter, ParameterTypeEnum type)
        {
            XElement root = Parse(parameter);
            if (root == null)
                return Enumerable.Empty<Parameters>();
            // XElement.Parse runs at once, but each Row is converted only when the sequence is
            // enumerated, so parameter errors appear at enumeration.
            return root.Elements("Row").Select(row => ToParameters(row, type));
        }

        // 이름 앞뒤 공백은 무시하고, Data 형태에서는 빈 값을 DBNull 로, 이진값은 Base64 에서 바꾼다.
        private static Parameters ToParameters(XElement row, ParameterTypeEnum type)
        {
            Parameters prms = new Parameters();
            foreach (XElement node in row.Elements("Param"))
            {
                // Enum.Parse is case-sensitive; a missing DbType, Name or Direction attribute
                // throws, and the explicit int casts throw when Size, Precision or Scale is
                // missing.
                SqlDbType dbType = (SqlDbType)Enum.Parse(typeof(SqlDbType), (string)node.Attribute("DbType"));
                SqlParameter p = new SqlParameter(((string)node.Attribute("Name")).Trim(), dbType);
                p.Direction = (ParameterDirection)Enum.Parse(typeof(ParameterDirection), (string)node.Attribute("Direction"));
                p.Size = (int)node.Attribute("Size");
                p.Precision = (byte)(int)node.Attribute("Precision");
                p.Scale = (byte)(int)node.Attribute("Scale");
                // SqlClient rejects a size of 0 for variable-length output parameters; -1 lets the
                // value come back at any length.
                if (p.Direction != ParameterDirection.Input && p.Size == 0)
                    p.Size = -1;

                string text = node.Value;
                // Character keeps the text as it is, so empty text and binary types also get the
                // raw string.
                if (type == ParameterTypeEnum.Character)
                    p.Value = text;
                else if (text == "" && !IsText(dbType))
                    p.Value = DBNull.Value;
                else if (dbType == SqlDbType.VarBinary || dbType == SqlDbType.Binary || dbType == SqlDbType.Image)
                    p.Value = Convert.FromBase64String(text);
                else
                    p.Value = text;

                prms.Add(p);
            }
            return prms;
        }

        private static bool IsText(SqlDbType dbType)
        {
            return dbType == SqlDbType.VarChar || dbType == SqlDbType.NVarChar || dbType == SqlDbType.Char
                || dbType == SqlDbType.NChar || dbType == SqlDbType.Text || dbType == SqlDbType.NText;
        }

        private static string ToText(object value)
        {
            // DateTime keeps milliseconds; byte arrays become Base64, which ToParameters decodes
            // again for binary types.
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (value is byte[])
                return Convert.ToBase64String((byte[])value);
            // DBNull gives an empty string here, which ToParameters reads back as DBNull for
            // non-text types and as an empty string for text types.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
