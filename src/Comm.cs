/*
 * Static helpers for JSON serialization through Newtonsoft.Json and for MD5 digests rendered as
 * hex text.
 */
using Newtonsoft.Json;
using System.Text;

namespace DataCenterPlug
{
    /// <summary>
    /// 通用方法
    /// </summary>
    public static class Comm
    {
        /// <summary>
        /// Uses Newtonsoft's default settings, so a null argument yields the text null.
        /// </summary>
        public static string ObjectToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// 计算MD5（小写十六进制）
        /// </summary>
        public static string MD5(byte[] datas)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                // The 16-byte digest becomes 32 characters. "x2" pads each byte to two digits, so
                // 0x0A gives "0a".
                foreach (byte b in md5.ComputeHash(datas))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
