using System;
using System.Windows.Forms;

namespace BELROTIA.Common
{
    /// <summary>
    /// Downloads a file or page over HTTPS and drives an optional per-file bar and an optional
    /// overall bar.
    /// </summary>
    class HTTP_DownloadFile
    {
        private string m_link;
        private System.Windows.Forms.ProgressBar m_prgBar_File;
        private System.Windows.Forms.ProgressBar m_prgBar_Total;
        private int perviousPercent_FromTotal;
        public System.Text.StringBuilder webPageString = new System.Text.StringBuilder();
        private int percent_FromTotal = 100;

        public HTTP_DownloadFile(string p_link)
        {
            m_link = p_link;
        }

        public HTTP_DownloadFile(string p_link, System.Windows.Forms.ProgressBar p_prgbarFile)
        {
            this.m_link = p_link;
            try
            {
                m_prgBar_File = p_prgbarFile;
                m_prgBar_File.Value = 0;
            }
            catch { }
        }

        public HTTP_DownloadFile(string p_link, System.Windows.Forms.ProgressBar p_prgbarFile, System.Windows.Forms.ProgressBar p_prgbarTotal)
        {
            this.m_link = p_link;

            try
            {
                this.m_prgBar_File = p_prgbarFile;
                this.m_prgBar_File.Value = 0;
            }
            catch { }

            try
            {
                this.m_prgBar_Total = p_prgbarTotal;
            }
            catch { }

            int currFle = 1;
            int totalFles = 1;

            // The overall bar's Tag holds "current#total", for example "2#4"; a missing or
            // malformed tag keeps both counts at 1.
            try
            {
                string[] tag = this.m_prgBar_Total.Tag.ToString().Split('#');
                int.TryParse(tag[0], out currFle);
                int.TryParse(tag[1], out totalFles);
            }
            catch { }

            // Integer division: with 3 files each file spans 33, so the overall bar reaches only
            // 99. A total of 0 parsed from the tag throws here.
            this.percent_FromTotal = 100 / totalFles;
            // Offset for files already done, for example file 2 of 4 starts at 25.
            this.perviousPercent_FromTotal = (currFle - 1) * (100 / totalFles);
        }

        public void UpdateDownloadStatus(string msg)
        {
        }



        /// <summary>
        /// Progress bar assignments are wrapped in try blocks because a value outside the bar's
        /// range throws.
        /// </summary>
        public void UpdateDownloadPercent(int percent)
        {
            //Update Progress Bar File
            if (m_prgBar_File != null)
            {
                try
                {
                    m_prgBar_File.Value = percent;
                }
                catch { }
            }

            //Update Progress Bar Total
            if (m_prgBar_Total != null)
            {
                try
                {
                    // For file 2 of 4 at 50 percent this gives 25 + 25 * 50 / 100 = 37.
                    m_prgBar_Total.Value = perviousPercent_FromTotal + percent_FromTotal * percent / 100;
                }
                catch { }
            }

            try
            {
                m_prgBar_Total.Refresh();
            }
            catch { }

            // Pumps messages so the form repaints during the synchronous download loop.
            System.Windows.Forms.Application.DoEvents();
        }




        public bool DownloadFile(string destPath)
        {
            bool retFlg = false;

            System.IO.BinaryReader binReader = null;
            System.IO.Stream webPageStream = null;
            System.Net.HttpWebResponse webPageResponse = null;

            using (System.Net.WebClient webclient = new System.Net.WebClient())
            {
                try
                {

                    UpdateDownloadStatus("Begin downloading " + m_link + "...");
                    General.LogInFile("Begin downloading " + m_link + "...");

                    // Forces TLS 1.2 process-wide; this affects every later request in the
                    // process, not just this one.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    System.Net.HttpWebRequest webPageRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(m_link);
                    webPageRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;

                    webPageResponse = (System.Net.HttpWebResponse)webPageRequest.GetResponse();

                    // ContentLength is -1 when the server sends no length, which makes the percent
                    // below negative, and 0 makes the division throw and fail the download.
                    long totalsize = webPageResponse.ContentLength;


                    binReader = new System.IO.BinaryReader(webPageResponse.GetResponseStream());
                    // FileMode.Create truncates any existing file at destPath.
                    webPageStream = new System.IO.FileStream(destPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);


                    int read = 0;
                    long totalread = 0;
                    byte[] arrayBytes = new byte[2048];

                    while ((read = binReader.Read(arrayBytes, 0, arrayBytes.Length)) > 0)
                    {
                        webPageStream.Write(arrayBytes, 0, read);
                        totalread = totalread + read;
                        // Once past this size, every further chunk writes a log line.
                        if (totalread > 900055)
                        {
                            General.LogInFile(string.Format("In progress {0} Size={1}", m_link, totalread));
                        }
                        this.UpdateDownloadPercent((int)((100 * totalread) / totalsize));
                        System.Windows.Forms.Application.DoEvents();
                    }

                    this.UpdateDownloadStatus("Done downloading " + m_link + "...");
                    General.LogInFile("Done downloading " + m_link + "...");
                    // Only reached when the whole stream was copied; any exception leaves the
                    // result false, with the partial file left on disk.
                    retFlg = true;
                }
                catch (Exception ex)
                {
                    General.LogError("DownloadFile", ex);
                }
                finally
                {
                    if (webPageResponse != null)
                        webPageResponse.Close();
                    if (binReader != null)
                        binReader.Close();
                    if (webPageStream != null)
                        webPageStream.Close();
                }
            }

            return retFlg;
        }

        /// <summary>
        /// Appends the response to webPageString, so reusing an instance accumulates text from
        /// several calls.
        /// </summary>
        public bool DownloadWebPage()
        {

            System.Net.HttpWebResponse webPageResponse = null;
            System.IO.Stream webPageStream = null;

            try
            {
                byte[] webPageBytes = new byte[8192];
                char[] webPageChars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(webPageBytes.Length)];
                System.Text.Decoder webPageDecoder = System.Text.Encoding.UTF8.GetDecoder();
                string readString = null;
                int n = 0;

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.HttpWebRequest webPageRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(m_link);

                webPageResponse = (System.Net.HttpWebResponse)webPageRequest.GetResponse();
                webPageStream = webPageResponse.GetResponseStream();

                do
                {
                    n = webPageStream.Read(webPageBytes, 0, webPageBytes.Length);
                    if (n != 0)
                    {

                        // The page is decoded as UTF-8; the decoder keeps a character split
                        // between two chunks until its last bytes arrive.
                        readString = new string(webPageChars, 0, webPageDecoder.GetChars(webPageBytes, 0, n, webPageChars, 0));
                        webPageString.Append(readString);
                    }
                    System.Windows.Forms.Application.DoEvents();
                }
                while (n > 0);
            }
            finally
            {
                if (webPageResponse != null)
                    webPageResponse.Close();

                if (webPageStream != null)
                    webPageStream.Close();
            }
            // Errors are not caught here, so failures surface as exceptions and true means
            // success.
            return true;
        }
    }
}
