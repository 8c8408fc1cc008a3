// Stand-in for a Dynamics 365 organisation's Web API v8.2, which can't be had here. It answers only
// what the plug-in asks: contacts and accounts looked up with $select and contains() filters, a
// contact created by POST, one field set by PUT (204 with no body, as the service answers), and the
// main.aspx record page that the browser opens. Records come from a JSON file with "contacts" and
// "accounts" arrays and are held in memory.
// Start: mono Dynamics365.exe http://127.0.0.1:5555/ records.json
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dynamics365
{
    public class Server
    {
        public readonly JObject Records;
        readonly HttpListener listener = new HttpListener();

        public Server(string prefix, string recordsFile)
        {
            Records = JObject.Parse(File.ReadAllText(recordsFile));
            listener.Prefixes.Add(prefix);
        }

        static void Main(string[] args)
        {
            new Server(args[0], args[1]).Start();
            Console.WriteLine($"Dynamics 365 stand-in listening on {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    int status = 500;
                    string body = null, type = "application/json";
                    try { status = Answer(context.Request, ref body, ref type); }
                    catch (Exception ex) { body = ex.Message; type = "text/plain"; }
                    context.Response.StatusCode = status;
                    if (body != null)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(body);
                        context.Response.ContentType = type + "; charset=utf-8";
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        int Answer(HttpListenerRequest request, ref string body, ref string type)
        {
            string path = request.Url.AbsolutePath;
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            if (path == "/main.aspx")
            {
                JObject page = Find(query["etn"], query["id"]);
                if (page == null) return 404;
                type = "text/html";
                body = "<html><body><h1>" + query["etn"] + "</h1><table>" + string.Concat(page.Properties().Select(p =>
                    $"<tr><th>{HttpUtility.HtmlEncode(p.Name)}</th><td>{HttpUtility.HtmlEncode(p.Value.ToString())}</td></tr>")) + "</table></body></html>";
                return 200;
            }

            // The browser's record page above carries no token; the Web API below needs one.
            string authorization = request.Headers["Authorization"] ?? "";
            // Any non-empty bearer token is accepted here, unlike the Web API, which rejects a
            // token it did not issue or one that has expired.
            if (!authorization.StartsWith("Bearer ") || authorization.Length == "Bearer ".Length) return 401;
            bool representation = (request.Headers["Prefer"] ?? "").Contains("return=representation");
            Match collection = Regex.Match(path, @"^/api/data/v8\.2/(contacts|accounts)$");
            Match field = Regex.Match(path, @"^/api/data/v8\.2/(contacts|accounts)\(([^)]*)\)/(\w+)$");

            if (request.HttpMethod == "GET" && collection.Success)
            {
                string table = collection.Groups[1].Value.TrimEnd('s');
                var conditions = Regex.Matches(query["$filter"] ?? "", @"contains\((\w+),'((?:[^']|'')*)'\)").Cast<Match>()
                    .Select(m => new { Field = m.Groups[1].Value, Text = m.Groups[2].Value.Replace("''", "'") }).ToList();
                string[] select = (query["$select"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // A record matches here when any one contains() condition holds, whatever and/or
                // joins them, and a $filter without contains() matches nothing. The Web API
                // evaluates the filter as written and returns every record when there is no
                // filter.
                var value = new JArray(((JArray)Records[table + "s"]).Cast<JObject>()
                    .Where(r => conditions.Any(c => (r.Value<string>(c.Field) ?? "").Contains(c.Text)))
                    .Select(r => new JObject(new[] { table + "id" }.Concat(select).Distinct().Select(name => new JProperty(name, r[name] ?? JValue.CreateNull())))));
                body = new JObject(new JProperty("value", value)).ToString(Formatting.None);
                return 200;
            }

            string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (request.HttpMethod == "POST" && collection.Success && collection.Groups[1].Value == "contacts")
            {
                JObject contact = JObject.Parse(text);
                contact["contactid"] = Guid.NewGuid().ToString();
                // The stub copies lastname into fullname, while Dynamics 365 builds fullname from
                // the first and last names.
                contact["fullname"] = contact["lastname"];
                ((JArray)Records["contacts"]).Add(contact);
                if (!representation) return 204;
                body = contact.ToString(Formatting.None);
                return 201;
            }

            if (request.HttpMethod == "PUT" && field.Success)
            {
                JObject record = Find(field.Groups[1].Value.TrimEnd('s'), field.Groups[2].Value);
                if (record == null) return 404;
                record[field.Groups[3].Value] = JObject.Parse(text)["value"];
                return 204;
            }
            return 404;
        }

        JObject Find(string table, string id)
        {
            return (Records[table + "s"] as JArray)?.Cast<JObject>().FirstOrDefault(r => r.Value<string>(table + "id") == id);
        }
    }
}
