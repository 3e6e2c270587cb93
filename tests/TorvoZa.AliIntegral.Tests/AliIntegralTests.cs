/*
 * Tests the AliIntegral sums, the exchange requests and log files, and WebApiManager's timestamp
 * against the database and the local integral API on port 10087. xUnit makes a new instance for
 * each test, so the constructor reseeds the tables and deletes today's web log every time. Each
 * test then reads that log to see what was sent and returned.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Windows.Forms;
using MySqlConnector;
using TorvoZa.Eip;
using Xunit;

// Needs the database set up and the stand-in stubs/IntegralApi running with APP_KEY APP_SECRET (./run.sh test).
public class AliIntegralTests
{
    /// <summary>
    /// Today's web log file, the one WriteTextLog writes when its second argument is true.
    /// </summary>
    static readonly string WebLog = AppDomain.CurrentDomain.BaseDirectory + "AliIntegralLog" + @"\AliIntegralLog" + DateTime.Today.ToString("yyyyMMdd") + ".txt";

    public AliIntegralTests()
    {
        // V1 has a mobile and grade G1 (level 3). V2's grade G0 has a NULL level. V3 has an empty
        // mobile. V1's entries total 110, of which 10 and -4 fall in January 2024. V2 has 7 in
        // January and 50 in February.
        Sql(@"DELETE FROM Options; DELETE FROM CustomerVip; DELETE FROM VipGrade; DELETE FROM VipIntegral;
                INSERT INTO Options VALUES ('UseAliIntegral', '1'), ('AppKey', 'APP_KEY'), ('AppSecret', 'APP_SECRET'),
                    ('UpdateVipWebAipUrl', 'http://127.0.0.1:10087/Api_v2.0/api/');
                INSERT INTO VipGrade VALUES ('G1', 3), ('G0', NULL);
                INSERT INTO CustomerVip VALUES ('V1', '13900000001', 'G1'), ('V2', '13900000002', 'G0'), ('V3', '', 'G1');
                INSERT INTO VipIntegral (Vip, BillDate, Integral) VALUES ('V1', '2024-01-05 10:00', 10), ('V1', '2024-01-31 23:00', -4),
                    ('V1', '2023-12-31', 100), ('V2', '2024-01-10', 7), ('V2', '2024-02-01', 50);");
        File.Delete(WebLog);
    }

    static void Sql(string sql)
    {
        using (var conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["Pt"].ConnectionString))
        {
            conn.Open();
            new MySqlCommand(sql, conn).ExecuteNonQuery();
        }
    }

    static string ReadWebLog()
    {
        return File.Exists(WebLog) ? File.ReadAllText(WebLog) : "";
    }

    [Theory]
    [InlineData(true, 6)]
    [InlineData(false, 10)]
    public void GetIntegralSumsEachVipInTheDates(bool usable, decimal v1)
    {
        DataTable vips = new DataTable();
        vips.Columns.Add("Vip");
        vips.Rows.Add("V1");
        vips.Rows.Add("V2");
        vips.Rows.Add("V4");
        // V4 has no VipIntegral rows, yet it is still expected in the result, with 0.
        DataTable table = AliIntegral.GetIntegral(vips, new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), usable).Tables[0];
        Assert.Equal("VipIntegral", table.TableName);
        // Usable gives 10 + (-4) = 6; otherwise only the 10 is expected.
        Assert.Equal(v1, table.Select("Vip = 'V1'")[0]["Integral"]);
        Assert.Equal(7m, table.Select("Vip = 'V2'")[0]["Integral"]);
        Assert.Equal(0m, table.Select("Vip = 'V4'")[0]["Integral"]);
        // The single-argument overload is expected to sum every entry of V1 regardless of date: 10
        // - 4 + 100 = 110.
        Assert.Equal(110m, AliIntegral.GetIntegral("V1"));
    }

    [Theory]
    [InlineData("0", "V1", "")]
    [InlineData("1", "NOPE", "卡号[NOPE]不存在")]
    [InlineData("1", "V3", "手机号为空")]
    public void AliIntegralExchangeEndsEarly(string useAliIntegral, string vip, string logged)
    {
        // Setting the option to "0" turns the feature off, so nothing is written to the log.
        Sql("UPDATE Options SET OptionValue = '" + useAliIntegral + "' WHERE OptionName = 'UseAliIntegral'");
        AliIntegral.AliIntegralExchange(vip, "r");
        string log = ReadWebLog();
        Assert.DoesNotContain("交易请求", log);
        Assert.Contains(logged, log);
        // The log is empty exactly when no message is expected, and no request line appears in any
        // case.
        Assert.Equal(logged == "", log == "");
    }

    [Theory]
    [InlineData("V1", "13900000001", 110, 3)]
    [InlineData("V2", "13900000002", 57, 1)]
    public void AliIntegralExchangeSendsMobilePointsAndLevel(string vip, string mobile, int integral, int level)
    {
        AliIntegral.AliIntegralExchange(vip, "r");
        string log = ReadWebLog();
        // V2 sends 7 + 50 = 57 and level 1 even though G0's level is NULL. The JSON field order is
        // asserted exactly.
        Assert.Contains("传参{\"mobile\":\"" + mobile + "\",\"integral\":" + integral + ",\"vip\":\"" + vip + "\",\"source\":\"MyRegent\",\"remark\":\"r\",\"level\":" + level + "}", log);
        Assert.Contains("返回请求{\"flag\":\"1\"", log);
    }

    [Theory]
    [InlineData("APP_SECRET", true)]
    [InlineData("WRONG", false)]
    public void AliTaoBaoIntegralExchangePostsWithTheToken(string appSecret, bool posted)
    {
        // The 5.9 points come back as 5 in the stored member.
        AliIntegral.AliTaoBaoIntegralExchange("13700000000", 5.9m, true, "http://127.0.0.1:10087/Api_v2.0/api/", "APP_KEY", appSecret, "V9", "r", 2);
        string log = ReadWebLog();
        Assert.Equal(posted, log.Contains("返回请求{\"flag\":\"1\",\"data\":{\"mobile\":\"13700000000\",\"vip\":\"V9\",\"integral\":5,\"level\":2}}"));
        // A wrong secret makes AccessToken fail, so no AliTaoBaoPoint post is made.
        Assert.Equal(posted, !log.Contains("AccessToken失败"));
        Assert.Equal(posted, log.Contains("AliTaoBaoPoint"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WriteTextLogWritesWhereItsBranchSays(bool isFromWebService)
    {
        // The other branch writes log.txt under the application's startup folder.
        string fileName = isFromWebService ? WebLog : Application.StartupPath + "\\log.txt";
        string text = "log " + Guid.NewGuid();
        AliIntegral.WriteTextLog(text, isFromWebService);
        Assert.Contains(text, File.ReadAllText(fileName));
    }

    [Fact]
    public void GetTimeStampGivesSecondsSince1970()
    {
        // Counts from local DateTime.Now rather than UTC. The range of ±1 allows for a second
        // boundary passing between the two reads.
        long expected = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
        Assert.InRange(long.Parse(new WebApiManager().GetTimeStamp()), expected - 1, expected + 1);
    }
}
