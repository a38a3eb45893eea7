/*
 * Builds the parameter XML that the database layer reads. Each Add appends one Param element to
 * the single Row the instance holds. Render wraps that row in a Parameters element whose Type
 * attribute comes from the constructor, or SELECT when none is given. Render reflects every Add
 * made so far and can be called at any time.
 */
using System;
using System.Data;
using System.Globalization;
using System.Xml.Linq;

namespace GST.Library
{
    /// <summary>
    /// 저장 프로시저 파라메터를 XML 로 만든다.
    /// &lt;Parameters Type=".."&gt;&lt;Row&gt;&lt;Param Name=".." Direction=".." Size=".." Precision=".." Scale=".." DbType=".."&gt;값&lt;/Param&gt;..&lt;/Row&gt;&lt;/Parameters&gt;
    /// </summary>
    public class clsParamBuilder
    {
        public enum BuilderParamType
        {
            Oracle,
            Update,
            SELECT,
            UPDATE
        }

        private BuilderParamType _type = BuilderParamType.SELECT;
        private XElement _row = new XElement("Row");

        public clsParamBuilder()
        {
        }

        public clsParamBuilder(BuilderParamType type)
        {
            _type = type;
        }

        /// <summary>
        /// Values become text in the invariant culture, so 37.5 is written as "37.5" whatever the
        /// machine's culture, and null becomes an empty string. Direction and DbType are written by
        /// their enum names.
        /// </summary>
        public void Add(string name, ParameterDirection direction, int size, int precision, int scale, SqlDbType dbType, object value)
        {
            _row.Add(new XElement("Param",
                new XAttribute("Name", name),
                new XAttribute("Direction", direction),
                new XAttribute("Size", size),
                new XAttribute("Precision", precision),
                new XAttribute("Scale", scale),
                new XAttribute("DbType", dbType),
                Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        public string Render()
        {
            return new XElement("Parameters", new XAttribute("Type", _type), _row).ToString(SaveOptions.DisableFormatting);
        }
    }
}
