/*
 * Sends GET, POST and PUT requests with HttpWebRequest and returns the response body as a string.
 * All three follow the same steps. They set the allowed TLS versions and connection limit on the
 * process-wide ServicePointManager. They add the bearer token and OData version headers only when
 * a token is given, log the request and read the reply. A non-success status makes GetResponse
 * throw a WebException, which lands in the catch, so callers only see the fallback return value.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace YsDynamics365Plugin
{
    /// <summary>
    /// Each method returns the response body, or on any error or timeout an empty string (null
    /// from HttpPut, whose success may have no body). Errors are logged, never thrown.
    /// </summary>
    static class MyWebService
    {
        static public string HttpGet(string url, string token)
        {
            string html = "";

            try
            {
                // These ServicePointManager settings are global, apply to every later request in
                // the process, and are set again on each call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.Method = "get";
                // 60 * 1000 ms: a reply slower than one minute throws and ends in the empty
                // result.
                httpWebRequest.Timeout = 60 * 1000;

                ServicePointManager.DefaultConnectionLimit = 50;
                // Without a token, the request carries no Authorization or OData headers.
                if (!String.IsNullOrEmpty(token))
                {
                    httpWebRequest.Headers["Authorization"] = "Bearer " + token;
                    httpWebRequest.Headers.Add("OData-MaxVersion", "4.0");
                    httpWebRequest.Headers.Add("OData-Version", "4.0");
                }

                LogHelper.Log($"{DateTime.Now} Get Requestion url: {url}. ", false);
                using (HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    // Only a 200 OK body is read; any other success status, such as 204, leaves
                    // the result empty.
                    if (webResponse.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = webResponse.GetResponseStream())
                        {
                            html = new StreamReader(stream).ReadToEnd();
                            LogHelper.Log($"{DateTime.Now} Get Response Text: {html}. ", false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: An exception occurred when GET. Reason: {ex.Message}", false);
            }

            return html;
        }

        static public string HttpPost(string url, string httpbody, string token)
        {
            string html = "";

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Accept = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.Timeout = 60 * 1000;

                ServicePointManager.DefaultConnectionLimit = 50;
                if (!String.IsNullOrEmpty(token))
                {
                    httpWebRequest.ContentType = "application/json; charset=UTF-8";
                    httpWebRequest.Headers["Authorization"] = "Bearer " + token;
                    httpWebRequest.Headers.Add("OData-MaxVersion", "4.0");
                    httpWebRequest.Headers.Add("OData-Version", "4.0");
                    // return=representation makes the Web API answer a create with the created
                    // record instead of an empty 204 reply, which is what lets CreateNewContact
                    // read contactid.
                    httpWebRequest.Headers.Add("Prefer", "return=representation");
                }
                else
                {
                    // Without a token, the body is labelled as form data rather than JSON.
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                }


                LogHelper.Log($"{DateTime.Now} Post Request Body: {httpbody}. ", false);
                // ContentLength must be the byte count of the UTF-8 body, not its character count,
                // and must be set before the request stream is opened.
                byte[] data = Encoding.UTF8.GetBytes(httpbody);
                httpWebRequest.ContentLength = data.Length;
                using (Stream reqStream = httpWebRequest.GetRequestStream())
                {
                    //发送POST数据
                    reqStream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        html = new StreamReader(stream).ReadToEnd();
                    }
                    LogHelper.Log($"{DateTime.Now} Post Response Text: {html}. ", false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: An exception occurred when POST. Reason: {ex.Message}", false);
            }

            return html;
        }

        static public string HttpPut(string url, string httpbody, string token)
        {
            string html = null;

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Accept = "application/json";
                httpWebRequest.Method = "PUT";
                httpWebRequest.Timeout = 60 * 1000;

                ServicePointManager.DefaultConnectionLimit = 50;
                if (!String.IsNullOrEmpty(token))
                {
                    httpWebRequest.ContentType = "application/json; charset=UTF-8";
                    httpWebRequest.Headers["Authorization"] = "Bearer " + token;
                    httpWebRequest.Headers.Add("OData-MaxVersion", "4.0");
                    httpWebRequest.Headers.Add("OData-Version", "4.0");
                    httpWebRequest.Headers.Add("Prefer", "return=representation");
                }
                else
                {
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                }

                LogHelper.Log($"{DateTime.Now} Put Request Body: {httpbody}. ", false);
                byte[] data = Encoding.UTF8.GetBytes(httpbody);
                httpWebRequest.ContentLength = data.Length;

                using (Stream reqStream = httpWebRequest.GetRequestStream())
                {
                    //发送PUT数据
                    reqStream.Write(data, 0, data.Length);
                }

                LogHelper.Log($"{DateTime.Now} Notice: ----Put response before ----. ", false);
                using (HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        // A 204 reply has an empty stream, so html becomes an empty string rather
                        // than null, which StoreCallInformation counts as success.
                        html = new StreamReader(stream).ReadToEnd();
                    }
                    LogHelper.Log($"{DateTime.Now} Put Response Text: {html}. ", false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log($"{DateTime.Now} Error: An exception occurred when PUT. Reason: {ex.Message}", false);
            }

            return html;
        }

    }

}
