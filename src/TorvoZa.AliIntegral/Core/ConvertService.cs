/*
 * Converts database values to string, decimal and int, so that null, DBNull and any text that does
 * not parse as a decimal all come out as "" or zero.
 */
using System;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据转换: null 与 DBNull 转为 "" 与 0
    /// </summary>
    public class ConvertService
    {
        public static string ConvertToString(object value)
        {
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value);
        }

        public static int ConvertToInt(object value)
        {
            // The decimal-to-int cast drops the fraction toward zero, so "5.9" gives 5 and "-5.9"
            // gives -5. A value outside the int range throws OverflowException.
            return (int)ConvertToDecimal(value);
        }

        public static decimal ConvertToDecimal(object value)
        {
            decimal result;
            // When TryParse fails, result stays 0. For example, "abc" or "" gives 0m.
            decimal.TryParse(ConvertToString(value), out result);
            return result;
        }
    }
}
