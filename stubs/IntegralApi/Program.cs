// Stand-in for the integral Web API (会员通&积分通) that the program sends to, which can't be had here.
// Listens on port 10087 under /Api_v2.0/api/; started as: IntegralApi.exe <AppKey> <AppSecret>.
// AccessToken issues a token for that key pair; AliTaoBaoPoint, with an issued token, stores the
// member's points and level under the mobile and answers the member as stored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

class Program
{
    static void Main(string[] args)
    {
        var tokens = new HashSet<string>();
        var members = new Dictionary<string, JObject>();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://*:10087/Api_v2.0/api/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            JObject reply = new JObject(new JProperty("flag", "0"));
            string action = request.Url.Segments[request.Url.Segments.Length - 1];
            if (action == "AccessToken" && request.QueryString["AppKey"] == args[0] && request.QueryString["AppSecret"] == args[1])
            {
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                reply = new JObject(new JProperty("flag", "1"), new JProperty("data", token));
            }
            else if (action == "AliTaoBaoPoint" && tokens.Contains(request.Headers["Authorization"] ?? ""))
            {
                JObject body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                JObject member = new JObject(new JProperty("mobile", body["mobile"]), new JProperty("vip", body["vip"]),
                    new JProperty("integral", body["integral"]), new JProperty("level", body["level"]));
                members[(string)body["mobile"]] = member;
                reply = new JObject(new JProperty("flag", "1"), new JProperty("data", member));
            }
            else
            {
                reply.Add("message", action + " refused: wrong AppKey, AppSecret or token");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
