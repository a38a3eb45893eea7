using System;
using DINS.Library;

namespace GST.Components
{
    /// <summary>
    /// XML 파라메터 처리
    /// </summary>
    public class dzz_ucc_Parameters
    {
        /// <summary>
        /// ...Out 호출로 채워진 XML 에서 index 번째 파라메터의 값을 가져온다.
        /// </summary>
        public string GetOutParamValue(string xml, ParameterTypeEnum type, int index)
        {
            ParametersCollectionAssembly _pas = new DatabaseProcess().XMLtoParametersCollectionAssembly(xml, type);
            return Convert.ToString(_pas[type][0][index].Value);
        }
    }
}
