/*
 * Declares the WCF contract for running stored procedures by name with parameter strings. Query
 * operations fill a DataSet passed by ref or return a string or byte array; save operations take
 * insert, delete and update procedure names; execute operations take one procedure name; the
 * ...Out forms pass the parameter string by ref. The first ten operations each have a ...Trace
 * form with an extra TraceInfo, two WithTable operations exist only in traced form, and every
 * operation declares UnexpectedServiceFault. GST_Bcc_Service implements the interface with all 22
 * members abstract. SaveDataParameterType bundles three procedure names with an XML parameter for
 * the batch save calls, and TraceInfo declares no data members.
 */
using System.Data;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GST.Business
{
    /// <summary>
    /// PelsaRa 서비스 계약 (저장 프로시저 조회/저장/실행)
    /// </summary>
    [ServiceContract]
    public interface IService
    {
        /// <summary>
        /// FaultContract lets the service throw FaultException&lt;UnexpectedServiceFault&gt; and
        /// the client catch it as that type and read ErrorMessage; other exceptions reach the
        /// client as untyped faults.
        /// </summary>
        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        string SelectDataCompression(string spName, string parameter);

        /// <summary>
        /// Same inputs as SelectDataCompression; only the return type differs.
        /// </summary>
        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        byte[] SelectDataCompressionByte(string spName, string parameter);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        byte[] SelectDatasCompressionByte(string tableName, string[] sp, string[] parameter);

        /// <summary>
        /// A ref parameter is sent to the service and its final value is sent back, so the client's
        /// DataSet variable is replaced by the copy the service returns rather than filled in
        /// place.
        /// </summary>
        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SelectData(ref DataSet dataset, string tableName, string spName, string parameter);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SelectDatas(ref DataSet dataset, string tableName, string[] sp, string[] parameter);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SaveData(string insertSP, string deleteSP, string updateSP, string parameter);

        /// <summary>
        /// Takes several save units in one call and returns one int for the whole array.
        /// </summary>
        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SaveDatas(SaveDataParameterType[] saveDataParameterType);

        /// <summary>
        /// The string the service leaves in parameter is returned to the caller, which is how
        /// values set during the call can get back.
        /// </summary>
        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int Execute(string ExecuteSP, string parameter);

        /// <summary>
        /// ref works as in SaveDataOut: the caller's string is replaced by the one the service
        /// returns.
        /// </summary>
        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int ExecuteOut(string ExecuteSP, ref string parameter);

        /// <summary>
        /// From here on each operation repeats one above with a TraceInfo at the end, except the
        /// two WithTable operations, which also take a tableName before spName.
        /// </summary>
        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        string SelectDataCompressionTrace(string spName, string parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        byte[] SelectDataCompressionTraceByte(string spName, string parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        byte[] SelectDatasCompressionTraceByte(string tableName, string[] sp, string[] parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        string SelectDataCompressionWithTableTrace(string tableName, string spName, string parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        byte[] SelectDataCompressionWithTableTraceByte(string tableName, string spName, string parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SelectDataTrace(ref DataSet dataset, string tableName, string spName, string parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SelectDatasTrace(ref DataSet dataset, string tableName, string[] sp, string[] parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SaveDataTrace(string insertSP, string deleteSP, string updateSP, string parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SaveDatasTrace(SaveDataParameterType[] saveDataParameterType, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int SaveDataOutTrace(string insertSP, string deleteSP, string updateSP, ref string parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int ExecuteTrace(string ExecuteSP, string parameter, TraceInfo traceInfo);

        [OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
        int ExecuteOutTrace(string ExecuteSP, ref string parameter, TraceInfo traceInfo);
    }

    /// <summary>
    /// 서비스 구현의 기본 클래스
    /// </summary>
    public abstract class GST_Bcc_Service : IService
    {
        /// <summary>
        /// Every IService member is abstract here, so a derived class compiles only if it overrides
        /// all 22.
        /// </summary>
        public abstract string SelectDataCompression(string spName, string parameter);
        public abstract byte[] SelectDataCompressionByte(string spName, string parameter);
        public abstract byte[] SelectDatasCompressionByte(string tableName, string[] sp, string[] parameter);
        public abstract int SelectData(ref DataSet dataset, string tableName, string spName, string parameter);
        public abstract int SelectDatas(ref DataSet dataset, string tableName, string[] sp, string[] parameter);
        public abstract int SaveData(string insertSP, string deleteSP, string updateSP, string parameter);
        public abstract int SaveDatas(SaveDataParameterType[] saveDataParameterType);
        public abstract int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter);
        public abstract int Execute(string ExecuteSP, string parameter);
        public abstract int ExecuteOut(string ExecuteSP, ref string parameter);
        public abstract string SelectDataCompressionTrace(string spName, string parameter, TraceInfo traceInfo);
        public abstract byte[] SelectDataCompressionTraceByte(string spName, string parameter, TraceInfo traceInfo);
        public abstract byte[] SelectDatasCompressionTraceByte(string tableName, string[] sp, string[] parameter, TraceInfo traceInfo);
        public abstract string SelectDataCompressionWithTableTrace(string tableName, string spName, string parameter, TraceInfo traceInfo);
        public abstract byte[] SelectDataCompressionWithTableTraceByte(string tableName, string spName, string parameter, TraceInfo traceInfo);
        public abstract int SelectDataTrace(ref DataSet dataset, string tableName, string spName, string parameter, TraceInfo traceInfo);
        public abstract int SelectDatasTrace(ref DataSet dataset, string tableName, string[] sp, string[] parameter, TraceInfo traceInfo);
        public abstract int SaveDataTrace(string insertSP, string deleteSP, string updateSP, string parameter, TraceInfo traceInfo);
        public abstract int SaveDatasTrace(SaveDataParameterType[] saveDataParameterType, TraceInfo traceInfo);
        public abstract int SaveDataOutTrace(string insertSP, string deleteSP, string updateSP, ref string parameter, TraceInfo traceInfo);
        public abstract int ExecuteTrace(string ExecuteSP, string parameter, TraceInfo traceInfo);
        public abstract int ExecuteOutTrace(string ExecuteSP, ref string parameter, TraceInfo traceInfo);
    }

    /// <summary>
    /// 사용자에게 보여줄 오류 메세지
    /// </summary>
    [DataContract]
    public class UnexpectedServiceFault
    {
        /// <summary>
        /// DataMember makes this string part of the fault detail that reaches the client.
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// SaveDatas 에 넘기는 저장 단위 (입력/삭제/수정 프로시저와 XML 파라메터)
    /// </summary>
    [DataContract]
    public class SaveDataParameterType
    {
        /// <summary>
        /// All four strings are DataMembers; one left null arrives as null.
        /// </summary>
        [DataMember]
        public string InsertSP { get; set; }

        [DataMember]
        public string DeleteSP { get; set; }

        [DataMember]
        public string UpdateSP { get; set; }

        [DataMember]
        public string XmlParameter { get; set; }
    }

    /// <summary>
    /// 호출 추적 정보 (Trace 계열 메서드)
    /// </summary>
    [DataContract]
    public class TraceInfo
    {
    }
}
