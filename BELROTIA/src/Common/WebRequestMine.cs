/*
 * Sends an HTTP GET, or a form-encoded POST when body bytes are given, and hands the response text
 * to a callback whose int becomes the result. CallWebUrl builds a fresh request through
 * GetHttpWebRequest on each of at most two attempts. It reads and tidies a 200 body, logs it
 * through General.LogInFile and then calls the callback. A failed call, a non-200 status and a
 * missing callback all return -1.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using System.IO;

namespace BELROTIA.Common
{
    /// <summary>
    /// Receives the cleaned body text; its return value is passed straight back as CallWebUrl's
    /// result.
    /// </summary>
    delegate int ProcessResponse(string response);

    class WebRequestMine
    {
        public int CallWebUrl(string p_link, ProcessResponse f_processor)
        {
            // A null body makes GetHttpWebRequest choose GET.
            return CallWebUrl(p_link, null, f_processor);
        }

        public int CallWebUrl(string url, byte[] postData, ProcessResponse f_processor)
        {
            try
            {
                General.LogInFile("CallWebUrl " + (postData != null ? "POST" : "GET") + " " + url);
                HttpWebResponse response = null;
                // i counts failed attempts and exCount caps them. A throw on the first try leads
                // to one retry, and a second throw ends the loop with i equal to 2.
                int i = 0;
                int exCount = 2;
                do
                {
                    try
                    {
                        // A new request is built on each pass because a request that has been sent
                        // cannot be reused. For POST the body is written inside GetHttpWebRequest,
                        // so a WebException while sending it is also caught and retried.
                        response = (HttpWebResponse) GetHttpWebRequest(url, postData).GetResponse();
                    }
                    catch (WebException ex)
                    {
                        i++;
                        // An error status comes with a response; closing it frees its connection.
                        if (ex.Response != null)
                        {
                            ex.Response.Close();
                        }
                        General.LogInFile("CallWebUrl EXCEPTION nr. " + i + ", WebException status: " + ex.Status + ", retry");
                    }
                } while (response == null && i < exCount);

                // i equals exCount only when both attempts threw; a success on the second try
                // leaves i at 1 and carries on.
                if (i == exCount)
                {
                    General.LogInFile("CallWebUrl EXCEPTION occured " + exCount + " times, Cancel call");
                    return -1;
                }

                // GetResponse usually throws for statuses other than 200, so in practice this
                // branch is mostly a guard. The using closes the response on every way out.
                using (response)
                {
                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        Stream recStream = response.GetResponseStream();
                        StreamReader readStream = new StreamReader(recStream, System.Text.Encoding.Default);
                        string recContent = readStream.ReadToEnd();
                        // A trailing "<br>" becomes a newline that the next line then trims, so
                        // "ok<br>" ends up as "ok".
                        recContent = recContent.Replace("<br>", Environment.NewLine);           // ne glih post, po navadi je tuki <br>
                        recContent = recContent.TrimEnd('\r', '\n');                            // ne glih post, po navadi je tuki kakšen \n.
                        // NE LOGAJ <userInfoBatch>, enaka zadeva pri biostars call.
                        if (url.Contains("t=1e3fc2e7d57cd3950899ce1cb039582b"))
                        {
                            General.LogInFile("CallWebUrl result <userInfoBatch> not logged");
                        }
                        else
                        {
                            General.LogInFile("CallWebUrl result: " + recContent);
                        }

                        readStream.Close();
                        recStream.Close();
                        response.Close();

                        // Without a processor, a successful call still falls through to return -1.
                        if (f_processor != null)
                        {
                            return f_processor(recContent);
                        }
                    }
                }

                return -1;
            }
            catch (Exception ex)
            {
                General.LogInFile("CallWebUrl Exception (" + url + "): " + ex.Message);
                return -1;
            }
        }

        private HttpWebRequest GetHttpWebRequest(string url, byte[] postData)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest) HttpWebRequest.Create(url);

            // Five minutes gives 5 * 60 * 1000 = 300000 ms for the request.
            int maxTimeout = 5;
            // add a min timeout
            httpWebRequest.Timeout = maxTimeout * 60 * 1000;

            if (postData != null)
            {
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // ContentLength has to be set before GetRequestStream is opened, and the body goes
                // out here, before GetResponse is ever called.
                httpWebRequest.ContentLength = postData.Length;

                Stream stream = httpWebRequest.GetRequestStream();
                stream.Write(postData, 0, postData.Length);
                stream.Close();
            }
            else
            {
                httpWebRequest.Method = "GET";
            }

            return httpWebRequest;
        }
    }
}
