/*
 * Declares a WCF service contract whose four operations take object arrays, strings or a byte
 * array, and each returns a string to the calling client.
 */
using System.ServiceModel;

namespace Service
{
    [ServiceContract]
    public interface ILaborService
    {
        [OperationContract]
        string GetUser(object[] values);

        [OperationContract]
        string WorkLeave(byte[] img, object[] values);

        [OperationContract]
        string SelectData(string sp, string tablename, string param);

        [OperationContract]
        string GetLaborState(object[] values);
    }
}
