using System;
using System.IO;
using System.Net;

namespace Hotwire.Unit.Library
{
    /// <summary>
    /// Copies a file from any source WebRequest knows (http, file URIs and local paths) and
    /// raises DownloadProgress, with itself as sender, as data arrives.
    /// </summary>
    public class Downloader
    {
        public event EventHandler DownloadProgress;
        public long TotalSize;
        public long SoFar;
        /// <summary>
        /// Set when the form closes. A transfer stops at its next block.
        /// </summary>
        public bool Closing = false;

        /// <summary>
        /// Returns 1 when the file is copied, -1 on any failure (logged).
        /// </summary>
        public int DownloadFile(string url, string localFile)
        {
            TotalSize = 0;
            SoFar = 0;
            try
            {
                WebRequest request = WebRequest.Create(url);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(localFile, FileMode.Create))
                {
                    TotalSize = response.ContentLength;
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (Closing == true)
                            throw new Exception("Download stopped, closing");
                        output.Write(buffer, 0, read);
                        SoFar += read;
                        if (DownloadProgress != null)
                            DownloadProgress(this, EventArgs.Empty);
                    }
                }
                return 1;
            }
            catch (Exception Ex)
            {
                Global.LogException("DownloadFile " + url, Ex);
                return -1;
            }
        }
    }
}
