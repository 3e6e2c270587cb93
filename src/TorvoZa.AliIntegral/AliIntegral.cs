/*
 * Sends a VIP member's point balance, phone number and mapped grade to an external points web API,
 * and logs each step to text files. AliIntegralExchange reads feature options and the member's
 * row, totals the points through GetIntegral, and hands everything to AliTaoBaoIntegralExchange.
 * That method makes two calls through requestApi: a GET for an access token, then, if the token
 * call succeeds, a POST of the JSON payload carrying the token. WriteTextLog picks one of two log
 * files and swallows its own errors. The Settings, WebApiManager and RequestMethod types support
 * configuration, timestamps and HTTP verb names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvoza.Fgs.DAL;
using System.Windows.Forms;
using System.IO;
using Torvoza.Core;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Data;
using TorvoZa.Eip.Properties;

namespace TorvoZa.Eip
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Net;

    /// <summary>
    /// 阿里会员通&爱钱进 on 2017-01-23
    /// </summary>
    public class AliIntegral
    {

        /// <summary>
        /// Entry point for one member; it quietly does nothing when the UseAliIntegral option is
        /// anything other than "1" or the API base URL is blank.
        /// </summary>
        public static void AliIntegralExchange(string vip, string remark)
        {
            try
            {
                //读取爱钱进开启状态
                string useAliIntegral = Torvoza.Fgs.DAL.Generic.GetOptions("UseAliIntegral").Trim();
                if (useAliIntegral.Trim() != "1")
                {
                    return;
                }
                string appKey = Torvoza.Fgs.DAL.Generic.GetOptions("AppKey").Trim();
                string appSecret = Torvoza.Fgs.DAL.Generic.GetOptions("AppSecret").Trim();
                string updateVipWebAipUrl = Torvoza.Fgs.DAL.Generic.GetOptions("UpdateVipWebAipUrl").Trim();
                string mobile = "";
                if (string.IsNullOrWhiteSpace(updateVipWebAipUrl))
                    return;
                // Looks up the member's phone and grade by card number; a missing card or a blank
                // phone is logged and ends the call without contacting the API.
                DataTable vipDt = Torvoza.Fgs.DAL.Generic.SelectTableDataByID("CustomerVip", "MobileTel,VipGrade", "vip", vip);
                if (vipDt.Rows.Count <= 0)
                {
                    WriteTextLog(string.Format("对接阿里「会员通&积分通」: 卡号[{0}]不存在", vip), true);
                    return;
                }
                else
                {
                    mobile = ConvertService.ConvertToString(vipDt.Rows[0]["MobileTel"]);
                }

                if (string.IsNullOrWhiteSpace(mobile))
                {
                    WriteTextLog("对接阿里「会员通&积分通」: 手机号为空", true);
                    return;
                }

                decimal integral = GetIntegral(vip);
                // The grade sent defaults to 1 and is replaced only by a mapped TaobaoVipGradeSN
                // of at least 1, so a mapped 0 still sends 1 while a mapped 3 sends 3.
                int level = 1;

                DataTable vipGradeDt = Torvoza.Fgs.DAL.Generic.SelectTableDataByID("VipGrade", "TaobaoVipGradeSN", "VipGrade", ConvertService.ConvertToString(vipDt.Rows[0]["VipGrade"]));
                if (vipGradeDt.Rows.Count > 0 && ConvertService.ConvertToInt(vipGradeDt.Rows[0]["TaobaoVipGradeSN"]) >= 1)
                    level = ConvertService.ConvertToInt(vipGradeDt.Rows[0]["TaobaoVipGradeSN"]);

                AliTaoBaoIntegralExchange(mobile, integral, true, updateVipWebAipUrl, appKey, appSecret, vip, remark, level);
            }
            catch (Exception ex)
            {
                // Any failure is written to the web log and rethrown, so the caller still sees the
                // exception.
                WriteTextLog(ex.ToString(), true);
                throw ex;
            }
        }


        /// <summary>
        /// 阿里会员通&积分通
        /// </summary>
        /// <param name="isFromWebService"></param>
        public static void AliTaoBaoIntegralExchange(string mobile, decimal integral, bool isFromWebService, string url, string appKey, string appSecret, string vip, string remark, int level)
        {
            // The query string "AppKey=...&AppSecret=..." is built once and reused for both the
            // token request and the points request; indx stops a "&" from appearing before the
            // first pair.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            Dictionary<string, string> headerDict = new Dictionary<string, string>();
            dict.Add("AppKey", appKey);
            dict.Add("AppSecret", appSecret);
            StringBuilder UrlPara = new StringBuilder();
            int indx = 0;
            foreach (string key in dict.Keys)
            {
                if (indx > 0)
                {
                    UrlPara.Append("&");
                }
                UrlPara.Append(string.Format(key + "={0}", dict[key].ToString()));
                indx++;
            }
            string reqString = url + "AccessToken?" + UrlPara.ToString();
            WriteTextLog("交易请求" + url + "AccessToken", isFromWebService);
            // 请求AccessToken
            string accesstokenStr = new requestApi().SendRequest(reqString, RequestMethod.GET, headerDict, null);
            JObject tokenJo = JsonConvert.DeserializeObject(accesstokenStr) as JObject;
            WriteTextLog("返回请求 flag=" + (tokenJo == null ? "" : ConvertService.ConvertToString(tokenJo["flag"])), isFromWebService);
            // The token response must carry flag "1"; its data field then becomes the
            // Authorization header for the points call.
            if (ConvertService.ConvertToString(tokenJo["flag"]).Equals("1"))
            {
                //积分交易
                string pointReqString = url + "AliTaoBaoPoint?" + UrlPara.ToString();
                WriteTextLog("交易请求" + url + "AliTaoBaoPoint", isFromWebService);
                headerDict.Add("Authorization", ConvertService.ConvertToString(tokenJo["data"]));
                // The (int) cast truncates the decimal balance toward zero, so 12.7 points are
                // sent as 12 and -3.5 as -3.
                var contentObj = new
                {
                    mobile = mobile,
                    integral = (int)integral,
                    vip = vip,
                    source = "MyRegent",
                    remark = remark,
                    level = level
                };
                string parameterJson = JsonConvert.SerializeObject(contentObj);
                WriteTextLog("传参" + parameterJson, isFromWebService);
                string createpointtradeStr = new requestApi().SendRequest(pointReqString, RequestMethod.POST, headerDict, parameterJson);
                // The points response is only logged, and nothing is parsed or returned to the
                // caller.
                WriteTextLog("返回请求" + createpointtradeStr, isFromWebService);
            }
            else
            {
                WriteTextLog("AccessToken失败", isFromWebService);
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="writeText"></param>
        public static void WriteTextLog(string writeText, bool isFromWebService)
        {
            // isFromWebService selects a dated file under the application base directory;
            // otherwise the entry is appended to log.txt in the startup path. Any write error is
            // swallowed so logging cannot interrupt the exchange.
            try
            {
                if (isFromWebService)
                {
                    WriteTextLogWeb(writeText);
                }
                else
                {
                    string fileName = Application.StartupPath + "\\log.txt";

                    StreamWriter log = File.AppendText(fileName);
                    log.WriteLine();
                    // Each entry is the text, a tab and a millisecond timestamp, framed by blank
                    // lines so entries stay apart in the file.
                    log.WriteLine("\n" + writeText + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\n");
                    log.WriteLine();
                    log.Close();
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Creates the AliIntegralLog folder on first use and writes one file per day, named
        /// AliIntegralLog plus the yyyyMMdd date.
        /// </summary>
        public static void WriteTextLogWeb(string writeText)
        {
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                string logPath = basePath + @"AliIntegralLog";
                if (!Directory.Exists(logPath))
                    Directory.CreateDirectory(logPath);

                string fileName = logPath + @"\AliIntegralLog" + System.DateTime.Today.ToString("yyyyMMdd") + ".txt";

                StreamWriter log = File.AppendText(fileName);
                log.WriteLine();
                log.WriteLine("\n" + writeText + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\n");
                log.WriteLine();
                log.Close();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Runs p_VipGetIntegral for the card numbers in dtVip over the date range; usable is
        /// passed through as the ReturnUsable flag.
        /// </summary>
        public static DataSet GetIntegral(DataTable dtVip, DateTime startDate, DateTime endDate, bool usable)
        {
            Database db = DatabaseService.NewPtDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The member table is first copied into a temporary table on this open connection,
                // and only the table's name is passed to the procedure.
                string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtVip);
                DbCommand cmd = db.GetStoredProcCommand("p_VipGetIntegral");
                db.AddInParameter(cmd, "VipTable", DbType.AnsiString, tableName);
                db.AddInParameter(cmd, "StartDate", DbType.AnsiString, startDate.ToString("yyyy-MM-dd"));
                db.AddInParameter(cmd, "EndDate", DbType.AnsiString, endDate.ToString("yyyy-MM-dd"));
                db.AddInParameter(cmd, "ReturnUsable", DbType.Boolean, usable);
                // The command is bound to the same connection that created the temporary table the
                // procedure reads by name.
                cmd.Connection = conn;
                DataSet ds = db.ExecuteDataSet(cmd);
                // The first result table is renamed VipIntegral for callers that look it up by
                // name.
                ds.Tables[0].TableName = "VipIntegral";
                return ds;
            }
        }

        /// <summary>
        /// Wraps one card number in a one-row table with a Vip column and asks for its total over
        /// 1900-01-01 to 9999-12-30, which in practice covers every dated record.
        /// </summary>
        public static decimal GetIntegral(string vip)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Vip");
            dt.Rows.Add(vip);
            DataTable table = GetIntegral(dt, new DateTime(1900, 1, 1), new DateTime(9999, 12, 30), false).Tables[0];
            if (table.Rows.Count >= 1)
            {
                // Only the first returned row is read; an empty result yields 0.
                return ConvertService.ConvertToDecimal(table.Rows[0]["Integral"]);
            }
            return 0.0M;
        }

        /// <summary>
        /// Runs one exchange directly with fixed sample arguments, skipping the option checks and
        /// database lookups in AliIntegralExchange.
        /// </summary>
        [STAThread]
        static void Main()
        {
            AliTaoBaoIntegralExchange("13800000000", 2, true, "http://integral-api.example:10087/Api_v2.0/api/",
                        "APP_KEY", "APP_SECRET",
                        "7000000001", "积分充值", 2);
        }
    }

    namespace Properties
    {
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
        internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
        {

            /// <summary>
            /// Synchronized wraps the single instance so settings access is thread-safe.
            /// </summary>
            private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

            public static Settings Default
            {
                get
                {
                    return defaultInstance;
                }
            }
        }
    }

    /// <summary>
    /// Web API Manager
    /// </summary>
    public class WebApiManager
    {
        /// <summary>
        /// 時間戳記(TimeStamp)
        /// </summary>
        /// <returns></returns>
        public string GetTimeStamp()
        {
            // Counts seconds from 1970-01-01 using local time, not UTC; Convert.ToInt64 rounds to
            // the nearest whole second, so 90.6 seconds becomes "91".
            TimeSpan ts = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Convert.ToInt64(ts.TotalSeconds).ToString();
        }
    }

    /// <summary>
    /// Thin wrapper over HttpWebRequest that returns the whole response body as a string.
    /// </summary>
    public class requestApi
    {
        /// <summary>
        /// User-Agent sent on every request unless a caller supplies its own.
        /// </summary>
        private String DefaultAgent = @"Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
        public requestApi()
        {

        }

        /// <summary>
        /// Passes no timeout or user agent, so the defaults in CreateGetHttpResponse apply; the
        /// enum name ("GET" or "POST") becomes the HTTP method. The body is decoded as UTF-8.
        /// </summary>
        public string SendRequest(string url, RequestMethod reqMethod, Dictionary<string, string> headerDict, string parameterJson)
        {
            try
            {
                // An empty cookie collection is still non-null, so every request gets a fresh
                // CookieContainer.
                CookieCollection cookie = new CookieCollection();
                HttpWebResponse response = CreateGetHttpResponse(url, null, null, cookie, reqMethod.ToString(), headerDict, parameterJson);
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                String value = reader.ReadToEnd();
                reader.Close();

                return value;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>   
        /// 创建HTTP请求   
        /// </summary>   
        /// <param name="url">请求的URL</param>   
        /// <param name="timeout">请求的超时时间</param>   
        /// <param name="userAgent">请求的客户端浏览器信息，可以为空</param>   
        /// <param name="cookies">随同HTTP请求发送的Cookie信息，如果不需要身份验证可以为空</param>   
        /// <returns></returns>   
        public HttpWebResponse CreateGetHttpResponse(string url, int? timeout, string userAgent, CookieCollection cookies, string methodName, Dictionary<string, string> headerDict, string parameterJson)
        {
            // Builds and sends the request. It rejects an empty URL, adds every entry of
            // headerDict as a header, and writes a JSON body only for POST.
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    throw new ArgumentNullException("url");
                }
                HttpWebRequest httprequest = WebRequest.Create(url) as HttpWebRequest;
                httprequest.Method = methodName;
                httprequest.UserAgent = DefaultAgent;
                httprequest.ContentType = "application/json";
                // The default timeout is 186000 ms, which is 186 seconds.
                httprequest.Timeout = 186000;
                foreach (string key in headerDict.Keys)
                {
                    httprequest.Headers.Add(key, headerDict[key]);
                }

                if (httprequest.Method.ToUpper() == "POST")
                {
                    // ContentLength is set to the UTF-8 byte count before the request stream is
                    // opened, because HttpWebRequest needs it before the body is written;
                    // multi-byte characters such as Chinese text count as several bytes.
                    httprequest.ContentLength = Encoding.UTF8.GetByteCount(parameterJson);

                    byte[] postData = Encoding.UTF8.GetBytes(parameterJson);
                    Stream requestStream = httprequest.GetRequestStream();
                    requestStream.Write(postData, 0, postData.Length);
                    requestStream.Close();
                }

                // A non-empty userAgent or a timeout value overrides the defaults set above.
                if (!string.IsNullOrEmpty(userAgent))
                {
                    httprequest.UserAgent = userAgent;
                }
                if (timeout.HasValue)
                {
                    httprequest.Timeout = timeout.Value;
                }
                if (cookies != null)
                {
                    httprequest.CookieContainer = new CookieContainer();
                    httprequest.CookieContainer.Add(cookies);
                }

                return httprequest.GetResponse() as HttpWebResponse;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }

    /// <summary>
    /// Member names are used as HTTP verbs through ToString, so renaming them changes the method
    /// sent on the wire.
    /// </summary>
    public enum RequestMethod
    {
        /// <summary>
        /// Get方式
        /// </summary>
        GET = 1,
        /// <summary>
        /// Post方式
        /// </summary>
        POST = 2
    }
}
