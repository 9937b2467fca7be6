/*
 * Sends every request as an HTTP POST and turns the JSON replies into objects. Parameters become a
 * URL-encoded form built from an entity's public fields. That form is sent either as the body or,
 * for uploads, in the query string with raw bytes as the body. One static session string, once
 * set, is added as a header to every later request.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace DataCenterPlug
{
    /// <summary>
    /// 与服务器通讯：请求参数为表单（实体的公开字段），返回JSON
    /// </summary>
    public static class HttpFunction
    {
        /// <summary>
        /// Shared by all callers and threads. Calling SetSession(null) stops the header from being
        /// sent.
        /// </summary>
        static string m_session = null;

        public static void SetSession(string session)
        {
            m_session = session;
        }

        public static T Post<T>(string url, EntityBase param, ref string error)
        {
            return ToObject<T>(Post(url, param, ref error));
        }

        /// <summary>
        /// 参数放在url中，数据作为请求体上传
        /// </summary>
        public static T Post<T>(string url, EntityBase urlParam, byte[] datas, ref string error)
        {
            return ToObject<T>(Request(url + "?" + ToForm(urlParam), "application/octet-stream", datas, ref error));
        }

        public static byte[] Post(string url, EntityBase param, ref string error)
        {
            return Request(url, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(ToForm(param)), ref error);
        }

        static T ToObject<T>(byte[] datas)
        {
            // A failed request yields default(T), so the error text, not the result, is what tells
            // a failure apart.
            return datas == null ? default(T) : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(datas));
        }

        static string ToForm(EntityBase param)
        {
            List<string> pairs = new List<string>();
            foreach (FieldInfo field in param.GetType().GetFields())
            {
                object value = field.GetValue(param);
                if (value == null) continue;
                // For example, onlyself true gives onlyself=true and cost 2.5 gives cost=2.5. Text
                // is URL-encoded, so a space becomes +.
                string text = value is bool ? value.ToString().ToLower() : Convert.ToString(value, CultureInfo.InvariantCulture);
                pairs.Add(field.Name + "=" + WebUtility.UrlEncode(text));
            }
            return string.Join("&", pairs);
        }

        static byte[] Request(string url, string contentType, byte[] body, ref string error)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = contentType;
                if (m_session != null)
                {
                    request.Headers["session"] = m_session;
                }
                using (Stream stream = request.GetRequestStream())
                {
                    // The body is written before GetResponse. An empty form writes zero bytes.
                    stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (MemoryStream ms = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (WebException e)
            {
                // Only WebException is caught, which includes HTTP error statuses thrown by
                // GetResponse. error is left untouched on success.
                error = e.Message;
                return null;
            }
        }
    }
}
