using System;
using System.IO;
using System.Net;
using System.Text;

namespace ObbeZa.Common
{
    /// <summary>The HTTP POST of the web service calls (session times, transfer logs).</summary>
    public class WEBAPICALL
    {
        private readonly int timeoutMilliseconds;

        public WEBAPICALL(int timeoutMilliseconds)
        {
            this.timeoutMilliseconds = timeoutMilliseconds;
        }

        /// <summary>
        /// Posts postData (UTF-8) with the given content type. True with the reply's body in result
        /// when the server answers 2xx; otherwise false, with the HTTP status (or the failure kind
        /// when no answer came) in errorCode and the reply's body (or the failure text) in error.
        /// </summary>
        public bool ExecutePostURL(string url, string postData, string contentType, ref string result, ref string errorCode, ref string error)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = contentType;
                request.Timeout = timeoutMilliseconds;
                request.ReadWriteTimeout = timeoutMilliseconds;
                byte[] body = Encoding.UTF8.GetBytes(postData ?? string.Empty);
                request.ContentLength = body.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    errorCode = ((int)response.StatusCode).ToString();
                    result = ReadBody(response);
                    return true;
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse response = wex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        errorCode = ((int)response.StatusCode).ToString();
                        error = ReadBody(response);
                    }
                }
                else
                {
                    errorCode = wex.Status.ToString();
                    error = wex.Message;
                }
                RPCFTLog.WriteLogFile("E @ ExecutePostURL : " + errorCode + " " + wex.Message);
            }
            catch (Exception ex)
            {
                errorCode = string.Empty;
                error = ex.Message;
                RPCFTLog.WriteLogFile("E @ ExecutePostURL : " + ex.ToString());
            }
            return false;
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>The reply of the session start-time call.</summary>
    public class StartTimeAPIV4
    {
        public string status { get; set; }
        public int code { get; set; }
        public StartTimeMessage message { get; set; }
    }

    public class StartTimeMessage
    {
        public string log_session_id { get; set; }
    }
}
