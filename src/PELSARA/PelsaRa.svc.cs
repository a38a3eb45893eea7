/*
 * Exposes a per-call WCF service that runs stored procedures through DINS.Library.DatabaseProcess
 * and returns the results as DataSets, as raw Deflate-compressed DataSet XML, or as that
 * compressed XML in Base64. Each database operation opens its own DatabaseProcess and points it at
 * the ECONNET connection string. It runs one or more procedures, then closes and disposes the
 * DatabaseProcess in a finally block. Caught failures pass through ExWork, which fills UserStr.
 * The catch block then throws a typed fault carrying UserStr when it is set, and a wrapping
 * Exception otherwise. The procedure names API_POST and API_POST2 are answered from a postal-code
 * web API instead of the database, and the Trace overloads ignore their trace argument and
 * delegate.
 */
using DINS.Library;
using GST.Business;
using GST.Library;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text;
using System.Web;
using System.Xml;


namespace Service
{
    /// <summary>
    /// PerCall gives each request a fresh instance, so the error fields below are not shared
    /// between concurrent calls. With IncludeExceptionDetailInFaults off, a plain Exception reaches
    /// the client as a generic fault, and only FaultException&lt;UnexpectedServiceFault&gt; carries
    /// a readable message.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = false)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]

    public class PelsaRa : GST_Bcc_Service
    {
        #region ▲ 변    수 영    역 ▲
        /// <summary>
        /// Read from the ECONNET entry each time an instance is built, which under PerCall is once
        /// per request, and handed to every DatabaseProcess as SystemCode.
        /// </summary>
        String ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["ECONNET"].ToString(); //데이타베이스 접속변수
        /// <summary>
        /// Starts with the top-level message, then gathers the inner messages that ExWork does not
        /// map to a user message.
        /// </summary>
        private StringBuilder strMessage;
        /// <summary>
        /// Set by ExWork to a Korean user message when a recognised SQL error number is found, and
        /// left empty otherwise; the catch blocks use it to choose between a typed fault and a
        /// wrapping Exception.
        /// </summary>
        private String UserStr;
        /// <summary>
        /// Reset to 0 by each ExWork call and set only in the duplicate-key (2627) case.
        /// </summary>
        private int ErrNumber = 0;

        /// <summary>
        /// Walks the InnerException chain of ed and classifies the SQL error behind it. On each
        /// step it moves to the next inner exception and casts its GetBaseException() to
        /// SqlException. Numbers 2627, 3725/3726 and 515 set UserStr and stop; any other number
        /// appends the inner message to strMessage. A base exception that is not a SqlException
        /// makes the cast throw, and that cast message is appended instead. The top-level exception
        /// is never classified, so a SqlException thrown with no inner exception leaves UserStr
        /// empty.
        /// </summary>
        private void ExWork(Exception ed)
        {
            // All three fields are reset first, so the outcome depends only on ed.
            strMessage = new StringBuilder("");
            UserStr = string.Empty;

            ErrNumber = 0;

            strMessage.Append(ed.Message);
            while (true)
            {
                if (ed.InnerException != null)
                {
                    ed = ed.InnerException;
                    // GetBaseException returns the innermost exception, so every iteration
                    // inspects the same innermost exception while the loop keeps walking the chain
                    // for the message trail.
                    Object obj = ed.GetBaseException();
                    SqlException ex = null;
                    try
                    {
                        ex = (SqlException)obj;
                        // 2627 is SQL Server's unique or primary key violation and maps to a
                        // duplicate-data message.
                        if (ex.Number == 2627)
                        {
                            UserStr = "중복된 데이터를 입력 할 수 없습니다. 중복된 자료를 확인해 주십시요.";
                            ErrNumber = ex.Number;
                            return;
                        }
                        else if (ex.Number == 3725 || ex.Number == 3726)
                        {
                            // 3725 and 3726 map to a message about data referenced by a
                            // constraint; ErrNumber stays 0 in this branch.
                            UserStr = "제약조건이 있는 데이터 입니다. 참조된 자료를 확인해 주십시요.";

                                    return;
                        }
                        else if (ex.Number == 515)

                        {
                            // 515 is SQL Server's cannot-insert-NULL error and maps to an
                            // empty-value message.
                            UserStr = "빈 값을 입력 할 수 없습니다. 입력자료를 확인해 주십시요.";
                            return;
                        }
                        else
                            strMessage.Append("\r\n" + ed.Message.ToString());
                    }
                    catch (Exception ed2)
                    {
                        strMessage.Append("\r\n" + ed2.Message.ToString());
                    }
                }
                else
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Runs spName with the XML parameter string into a new DataSet, passing an empty table
        /// name. It then writes the DataSet as XML with its schema through a raw Deflate stream and
        /// returns the compressed bytes as a single Base64 line.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override string SelectDataCompression(string spName, string parameter)
        {

            try
            {

                DataSet ds = new DataSet();

                Trace.TraceInformation("SelectData Service called!!.");

                DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();

                _db.SystemCode = ConnectionString;
                // Set for the single-procedure reads; SelectDatas and SelectDatasCompressionByte
                // leave the DatabaseProcess default.
                _db.DBCommandTimeOut = 10000;
                _db.ConnectionOpen();

                try
                {
                    _db.SelectData(ds, "", spName, parameter);

                    MemoryStream ms = new MemoryStream();
                    // leaveOpen is true, so closing the Deflate stream flushes its final block
                    // without closing ms, which is still read afterwards.
                    DeflateStream zip = new DeflateStream(ms, CompressionMode.Compress, true);
                    ds.WriteXml(zip, XmlWriteMode.WriteSchema);
                    // Close must come before ms is read, because the last compressed block is only
                    // written on close.
                    zip.Close();

                    ms.Seek(0, SeekOrigin.Begin);

                    // Base64FormattingOptions.None yields one unbroken line;
                    // SelectDataCompressionWithTable inserts line breaks instead.
                    return Convert.ToBase64String(ms.ToArray(), Base64FormattingOptions.None);
                }
                finally
                {
                    // Runs whether the query and compression succeeded or failed, before the outer
                    // catch maps the error.
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                // After ExWork, an empty UserStr means the error was not one of the recognised SQL
                // numbers.
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    Trace.TraceInformation("SelectDataCompression 서비스호출중 에러가 발생하였습니다.");
                    // The original exception travels as the inner exception; with exception
                    // details off, the client sees only a generic fault.
                    throw new Exception("SelectDataCompression 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    // The fault's ErrorMessage carries the Korean user message; the FaultReason
                    // text is the same in every operation of this class.
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }

        /// <summary>
        /// Uses the same query and XML-with-schema Deflate encoding as SelectDataCompression, but
        /// returns the compressed bytes directly instead of Base64.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override Byte[] SelectDataCompressionByte(string spName, string parameter)
        {

            try
            {
                Byte[] buf;

                DataSet ds = new DataSet();

                Trace.TraceInformation("SelectData Service called!!.");

                DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();

                _db.SystemCode = ConnectionString;
                _db.DBCommandTimeOut = 10000;
                _db.ConnectionOpen();

                try
                {
                    _db.SelectData(ds, "", spName, parameter);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (DeflateStream zip = new DeflateStream(ms, CompressionMode.Compress, true))
                        {
                            ds.WriteXml(zip, XmlWriteMode.WriteSchema);
                            zip.Close();
                        }

                        // ms.Length is the compressed size, and seeking back to 0 lets Read copy
                        // from the first byte into a buffer of exactly that size.
                        buf = new byte[ms.Length];
                        ms.Seek(0, SeekOrigin.Begin);
                        ms.Read(buf, 0, buf.Length);
                        ms.Close();
                    }

                    return buf;
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    Trace.TraceInformation("SelectDataCompression 서비스호출중 에러가 발생하였습니다.");
                    throw new Exception("SelectDataCompression 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }

        /// <summary>
        /// Runs each sp[i] with parameter[i] into one DataSet under tableName and returns the
        /// compressed XML of all results together. parameter needs at least as many entries as sp.
        /// An empty sp runs no procedure and returns the compressed XML of an empty DataSet.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override Byte[] SelectDatasCompressionByte(string tableName, string[] sp, string[] parameter)
        {
            try
            {
                Byte[] buf;

                DataSet ds = new DataSet();

                DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();

                _db.SystemCode = ConnectionString;
                // No command timeout is set here, so DatabaseProcess keeps its default.
                _db.ConnectionOpen();

                try
                {
                    // The procedures run in array order on one open connection; a failure stops
                    // the loop, and no bytes are returned.
                    for (int i = 0; i <= sp.Length - 1; i++)
                    {
                        _db.SelectData(ds, tableName, sp[i], parameter[i]);
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (DeflateStream zip = new DeflateStream(ms, CompressionMode.Compress, true))
                        {
                            ds.WriteXml(zip, XmlWriteMode.WriteSchema);
                            zip.Close();
                        }

                        buf = new byte[ms.Length];
                        ms.Seek(0, SeekOrigin.Begin);
                        ms.Read(buf, 0, buf.Length);
                        ms.Close();
                    }

                    return buf;
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    throw new Exception("SelectDatas 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }

        /// <summary>
        /// Works like SelectDataCompression but names the result table and encodes with
        /// InsertLineBreaks, which breaks the Base64 text every 76 characters. It is private and
        /// reached through SelectDataCompressionWithTableTrace.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        private string SelectDataCompressionWithTable(string tableName, string spName, string parameter)
        {

            try
            {

                DataSet ds = new DataSet();

                Trace.TraceInformation("SelectData Service called!!.");

                DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();
                _db.SystemCode = ConnectionString;
                _db.DBCommandTimeOut = 10000;
                _db.ConnectionOpen();

                try
                {
                    _db.SelectData(ds, tableName, spName, parameter);

                    MemoryStream ms = new MemoryStream();
                    DeflateStream zip = new DeflateStream(ms, CompressionMode.Compress, true);
                    ds.WriteXml(zip, XmlWriteMode.WriteSchema);
                    zip.Close();

                    ms.Seek(0, SeekOrigin.Begin);

                    return Convert.ToBase64String(ms.ToArray(), Base64FormattingOptions.InsertLineBreaks);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    Trace.TraceInformation("SelectDataCompression 서비스호출중 에러가 발생하였습니다.");
                    throw new Exception("SelectDataCompression 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }

        /// <summary>
        /// Byte-array counterpart of SelectDataCompressionWithTable; it is private and reached
        /// through SelectDataCompressionWithTableTraceByte.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        private Byte[] SelectDataCompressionWithTableByte(string tableName, string spName, string parameter)
        {

            try
            {
                Byte[] buf;

                DataSet ds = new DataSet();

                Trace.TraceInformation("SelectData Service called!!.");

                DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();
                _db.SystemCode = ConnectionString;
                _db.DBCommandTimeOut = 10000;
                _db.ConnectionOpen();

                try
                {
                    _db.SelectData(ds, tableName, spName, parameter);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (DeflateStream zip = new DeflateStream(ms, CompressionMode.Compress, true))
                        {
                            ds.WriteXml(zip, XmlWriteMode.WriteSchema);
                            zip.Close();
                        }

                        buf = new byte[ms.Length];
                        ms.Seek(0, SeekOrigin.Begin);
                        ms.Read(buf, 0, buf.Length);
                        ms.Close();
                    }

                    return buf;
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    Trace.TraceInformation("SelectDataCompression 서비스호출중 에러가 발생하였습니다.");
                    throw new Exception("SelectDataCompression 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }


        [OperationBehavior(TransactionScopeRequired = false)]
        public override int SelectData(ref DataSet dataset, string tableName, string spName, string parameter)
        {

            try
            {
                DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();

                if (spName == "API_POST" || spName == "API_POST2")
                {
                    int rows = 0;
                    // Only the first Data parameter set is read. If parsing yields no collection
                    // or no Data entry, the method returns 0 and adds no table.
                    ParametersCollectionAssembly _pas = _db.XMLtoParametersCollectionAssembly(parameter, DINS.Library.ParameterTypeEnum.Data);

                    if (_pas != null)
                    {
                        if (_pas[DINS.Library.ParameterTypeEnum.Data] != null)
                        {
                            DINS.Library.Parameters DataParameters = _pas[DINS.Library.ParameterTypeEnum.Data][0];

                            string val = Convert.ToString(DataParameters["@VALUE"].Value);
                            string min_val = Convert.ToString(DataParameters["@MIN_VALUE"].Value);

                            rows = SelectPost(ref dataset, tableName, val, min_val, spName);
                        }
                    }

                    return rows;
                }

                // The connection is opened only for real procedures, after the API branch has
                // already returned.
                _db.SystemCode = ConnectionString;
                _db.DBCommandTimeOut = 10000;
                _db.ConnectionOpen();

                try
                {
                    return _db.SelectData(dataset, tableName, spName, parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    throw new Exception("SelectData 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }
        /// <summary>
        /// Percent-encodes str byte by byte in EUC-KR (code page 51949) for the postal API query
        /// string. For example, "A" becomes the single byte 0x41, which gives "%41"; each byte is
        /// appended through string concatenation.
        /// </summary>
        public string euckr(string str)

        {

            Encoding euckr = Encoding.GetEncoding(51949);

            byte[] euckrBytes = euckr.GetBytes(str);

            string euckrEncode = "";

            foreach (byte b in euckrBytes)

            {

                euckrEncode += "%";

                euckrEncode += string.Format("{0:X}", b);

            }

            return euckrEncode;

        }

        /// <summary>
        /// Queries the postal-code API for val, fetching one page of up to 50 items. It adds a
        /// table named tableName with one row per item to ds and returns the row count. min_val is
        /// added to 1 to form the requested page: "2" gives currentPage=3, and an empty value gives
        /// page 1. API_POST2 selects mode 2, which splits each address and uses the five-column
        /// layout.
        /// </summary>
        private int SelectPost(ref DataSet ds, string tableName, string val, string min_val, string spName)
        {
            //우편번호 사용 모드
            int mode = 1;
            int curPage = 1;
            if (!string.IsNullOrEmpty(min_val))
            {
                curPage = Convert.ToInt32(min_val) + 1;
            }
            // val must not be null here, because Trim is called before any null check; a blank
            // value is replaced by a fixed default query.
            if (val.Trim() == "")
            {
                val = "반포대로";
            }

            if (spName == "API_POST2")
            {
                mode = 2;
            }

            string result = "";
            XmlDocument doc = null;
            XmlNode root = null;

            DataTable _Table;
            WebClient _wc = new WebClient();
            _wc.Encoding = System.Text.Encoding.UTF8;
            doc = new XmlDocument();
            // Columns are created before the request, so a table is still added when the response
            // contains no items.
            _Table = TablePost(tableName, mode);

            if (!string.IsNullOrEmpty(val))
            {
                try
                {
                    //오픈API 요청 접속 URL.
                    //우편번호 API연계. 지번번호.
                    result = _wc.DownloadString(System.Configuration.ConfigurationManager.AppSettings["EPOST_URL"] + "&target=postNew&query=" + euckr(val) + "&countPerPage=50&currentPage=" + curPage);

                    // LoadXml throws on a reply that is not XML. The finally block still disposes
                    // the WebClient, and the exception reaches SelectData's catch.
                    doc.LoadXml(result);

                    if (doc.SelectSingleNode("post") != null)
                    {
                        root = doc.SelectSingleNode("post");
                        if (root.SelectSingleNode("itemlist") != null)
                        {
                            // The expected shape is post/itemlist/item, and each item needs
                            // postcd, address and addrjibun children, or reading InnerText fails.
                            XmlNodeList list = root.SelectSingleNode("itemlist").SelectNodes("item");
                            foreach (XmlNode subjectNode in list)
                            {
                                DataRow _Row = _Table.NewRow();
                                string postcd = subjectNode.SelectSingleNode("postcd").InnerText;
                                string address = subjectNode.SelectSingleNode("address").InnerText;
                                string addrjibun = subjectNode.SelectSingleNode("addrjibun").InnerText;
                                // Rows are filled by column position, so these indexes must follow
                                // the column order TablePost creates for each mode.
                                if (mode == 2)
                                {
                                    _Row[0] = postcd;
                                    //상세주소
                                    if (address.IndexOf("(") > -1 && address.IndexOf(")") > -1)
                                    {
                                        // Keeps the text before '(' minus the one character in
                                        // front of it. For example, "Main Rd 12 (Dong)" has '(' at
                                        // 11, so Substring(0, 10) gives "Main Rd 12", and address3
                                        // becomes "(Dong)".
                                        string address2 = address.Substring(0, address.IndexOf("(") - 1);
                                        string address3 = address.Substring(address.IndexOf("("));
                                        // Cuts at the first ')' after '(' and keeps it, dropping
                                        // anything that follows.
                                        address3 = address3.Substring(0, address3.IndexOf(")") + 1);
                                        _Row[1] = address2;
                                        _Row[4] = address3;
                                    }
                                    else
                                    {
                                        _Row[1] = address;
                                        _Row[4] = "";
                                    }
                                    // Every row repeats the requested page number as text.
                                    _Row[2] = curPage.ToString();
                                    _Row[3] = addrjibun;
                                }
                                else
                                {
                                    _Row[0] = postcd;
                                    _Row[1] = address;
                                    _Row[2] = addrjibun;
                                    _Row[3] = curPage.ToString();

                                }

                                _Table.Rows.Add(_Row);
                            }
                        }
                    }
                }
                finally
                {
                    doc = null;
                    root = null;
                    _wc.Dispose();
                }
            }

            // Adding throws if ds already holds a table with this name.
            ds.Tables.Add(_Table);
            return _Table.Rows.Count;
        }

        /// <summary>
        /// Builds the empty result table whose column order SelectPost's positional writes rely on.
        /// Mode 2 gets five string columns; any other mode gets four.
        /// </summary>
        private DataTable TablePost(string tableName, int mode)
        {
            DataTable tbl = new DataTable(tableName);
            if (mode == 2)
            {
                tbl.Columns.Add("ZIPCODE", typeof(string));
                tbl.Columns.Add("ADDRESS", typeof(string));
                tbl.Columns.Add("CUR_PAGE", typeof(string));
                tbl.Columns.Add("DS_SEARCH1", typeof(string));
                tbl.Columns.Add("DS_SEARCH2", typeof(string));
            }
            else
            {
                tbl.Columns.Add("ZIPCODE", typeof(string));
                tbl.Columns.Add("ADDRESS", typeof(string));
                tbl.Columns.Add("ADDRESS2", typeof(string));
                tbl.Columns.Add("CUR_PAGE", typeof(string));
            }

            return tbl;
        }



        /// <summary>
        /// Passes the insert, delete and update procedure names and the XML parameter to
        /// DatabaseProcess.SaveData and returns its result. TransactionScopeRequired makes WCF run
        /// the call in a transaction scope that completes when the method returns normally and
        /// rolls back when it throws.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveData(string insertSP, string deleteSP, string updateSP, string parameter)
        {
            try
            {

                DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();

                _db.SystemCode = ConnectionString;
                _db.ConnectionOpen();
                // _db_SetParameters is attached to the SetParameters event after the connection is
                // open and before SaveData runs.
                _db.SetParameters += new DINS.Library.SetParametersEventHandler(_db_SetParameters);

                try
                {
                    return _db.SaveData(insertSP, deleteSP, updateSP, parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    throw new Exception("자료 저장간 오류가 발생했습니다![SaveData]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }


        /// <summary>
        /// Handler for DatabaseProcess's SetParameters event; its body is empty, so each SqlCommand
        /// is left as DatabaseProcess built it.
        /// </summary>
        private void _db_SetParameters(SqlCommand command, SetParametersEventArgs e)
        {
        }

        /// <summary>
        /// Runs each sp[i] with parameter[i] into the caller's DataSet under tableName on one
        /// connection. It returns the DataSet's total table count, which includes any tables the
        /// caller passed in.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override int SelectDatas(ref DataSet dataset, string tableName, string[] sp, string[] parameter)
        {
            try
            {

                DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();
                _db.SystemCode = ConnectionString;
                _db.ConnectionOpen();

                try
                {
                    for (int i = 0; i <= sp.Length - 1; i++)
                    {
                        _db.SelectData(dataset, tableName, sp[i], parameter[i]);
                    }

                    return dataset.Tables.Count;
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    throw new Exception("SelectDatas 서비스호출중 에러가 발생하였습니다.[Service]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }


        /// <summary>
        /// Runs SaveData for each entry in order on one connection, all inside the single
        /// transaction scope this attribute creates, so an exception from any entry makes the scope
        /// roll back. It returns the number of entries, not a row count.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDatas(SaveDataParameterType[] saveDataParameterType)
        {

            // _db is created outside the try, so a failure in the constructor or the SystemCode
            // setter is not mapped by ExWork.
            DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();
            _db.SystemCode = ConnectionString;

            try
            {

                _db.ConnectionOpen();
                _db.SetParameters += new DINS.Library.SetParametersEventHandler(_db_SetParameters);

                try
                {
                    for (int i = 0; i < saveDataParameterType.Length; i++)
                    {
                        _db.SaveData(saveDataParameterType[i].InsertSP, saveDataParameterType[i].DeleteSP, saveDataParameterType[i].UpdateSP, saveDataParameterType[i].XmlParameter);
                    }

                    return saveDataParameterType.Length;
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    throw new Exception("자료 저장간 오류가 발생했습니다![SaveDatas]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }

        /// <summary>
        /// Runs one procedure through DatabaseProcess.Execute inside a transaction scope and
        /// returns its integer result.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int Execute(string ExecuteSP, string parameter)
        {

            DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();

            _db.SystemCode = ConnectionString;

            try
            {

                _db.ConnectionOpen();

                try
                {
                    return _db.Execute(ExecuteSP, parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    throw new Exception("자료 저장간 오류가 발생했습니다![Execute]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }

        /// <summary>
        /// parameter is passed by ref, so whatever DatabaseProcess.ExecuteOut writes into it goes
        /// back to the caller along with the integer result.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int ExecuteOut(string ExecuteSP, ref string parameter)
        {

            DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();

            _db.SystemCode = ConnectionString;

            try
            {

                _db.ConnectionOpen();

                try
                {
                    return _db.ExecuteOut(ExecuteSP, ref parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    throw new Exception("자료 저장간 오류가 발생했습니다![ExecuteOut]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }


        /// <summary>
        /// Works like SaveData, but parameter is passed by ref, so values
        /// DatabaseProcess.SaveDataOut writes into it return to the caller; this path attaches no
        /// SetParameters handler.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter)
        {
            DINS.Library.DatabaseProcess _db = new DINS.Library.DatabaseProcess();

            _db.SystemCode = ConnectionString;

            try
            {

                _db.ConnectionOpen();

                try
                {
                    return _db.SaveDataOut(insertSP, deleteSP, updateSP, ref parameter);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ExWork(ex);
                UnexpectedServiceFault unexpectedFaultDetail = new UnexpectedServiceFault();
                if (UserStr == string.Empty)
                {
                    throw new Exception("자료 저장간 오류가 발생했습니다![SaveDataOut]", ex);
                }
                else
                {
                    unexpectedFaultDetail.ErrorMessage = UserStr;
                    throw new FaultException<UnexpectedServiceFault>(unexpectedFaultDetail, new FaultReason("An unexpected error occurred inside the PelsaRa."));
                }
            }
        }

        /// <summary>
        /// traceInfo is ignored. The callee is invoked as a plain method, so its OperationBehavior
        /// is not applied again; only this method's settings govern the call.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = false)]
        public override string SelectDataCompressionTrace(string spName, string parameter, GST.Business.TraceInfo traceInfo)
        {
            return SelectDataCompression(spName, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = false)]
        public override byte[] SelectDataCompressionTraceByte(string spName, string parameter, TraceInfo traceInfo)
        {
            return SelectDataCompressionByte(spName, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = false)]
        public override byte[] SelectDatasCompressionTraceByte(string tableName, string[] sp, string[] parameter, GST.Business.TraceInfo traceInfo)
        {
            return SelectDatasCompressionByte(tableName,  sp, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = false)]
        public override string SelectDataCompressionWithTableTrace(string tableName, string spName, string parameter, GST.Business.TraceInfo traceInfo)
        {
            return SelectDataCompressionWithTable(tableName, spName, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = false)]
        public override byte[] SelectDataCompressionWithTableTraceByte(string tableName, string spName, string parameter, GST.Business.TraceInfo traceInfo)
        {
            return SelectDataCompressionWithTableByte(tableName, spName, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = false)]
        public override int SelectDataTrace(ref System.Data.DataSet dataset, string tableName, string spName, string parameter, GST.Business.TraceInfo traceInfo)
        {
            return SelectData(ref dataset, tableName, spName, parameter);
        }

        /// <summary>
        /// SaveData runs inside the transaction scope created for this method rather than opening a
        /// second one.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDataTrace(string insertSP, string deleteSP, string updateSP, string parameter, GST.Business.TraceInfo traceInfo)
        {
            return SaveData(insertSP, deleteSP, updateSP, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = false)]
        public override int SelectDatasTrace(ref System.Data.DataSet dataset, string tableName, string[] sp, string[] parameter, GST.Business.TraceInfo traceInfo)
        {
            return SelectDatas(ref dataset, tableName, sp, parameter);
        }

        /// <summary>
        /// Every entry is saved within the transaction scope of this call.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDatasTrace(SaveDataParameterType[] saveDataParameterType, GST.Business.TraceInfo traceInfo)
        {
            return SaveDatas(saveDataParameterType);
        }

        [OperationBehavior(TransactionScopeRequired = true)]
        public override int ExecuteTrace(string ExecuteSP, string parameter, GST.Business.TraceInfo traceInfo)
        {
            return Execute(ExecuteSP, parameter);
        }

        [OperationBehavior(TransactionScopeRequired = true)]
        public override int ExecuteOutTrace(string ExecuteSP, ref string parameter, GST.Business.TraceInfo traceInfo)
        {
            return ExecuteOut(ExecuteSP, ref parameter);
        }

        [OperationBehavior(TransactionScopeRequired = true)]
        public override int SaveDataOutTrace(string insertSP, string deleteSP, string updateSP, ref string parameter, GST.Business.TraceInfo traceInfo)
        {
            return SaveDataOut(insertSP, deleteSP, updateSP, ref parameter);
        }
        /// <summary>
        /// Decodes a Base64 string that holds a 4-byte length of the uncompressed text followed by
        /// GZip data, and returns that text as UTF-8. This layout differs from the prefix-free raw
        /// Deflate output the compression methods here produce. BitConverter reads the prefix in
        /// the machine's byte order.
        /// </summary>
        public string Decompress(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // Only the GZip body after the 4-byte prefix is copied into ms.
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];

                // Rewinds after the write so GZipStream reads from the start.
                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    // The buffer is sized from the prefix, not from the stream, and one Read fills
                    // at most msgLength bytes.
                    zip.Read(buffer, 0, buffer.Length);
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }
    }
}
