/*
 * Sends a form-encoded POST with optional extra headers and optional gzip decoding, and returns
 * the reply body as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BrilaLix.renviNo.Common.HTTP
{
    public static class Client
    {
        /// <summary>
        /// Posts data form-encoded and returns the answer's text.
        /// </summary>
        public static string Post(string url, Dictionary<string, string> data, Dictionary<string, string> headers, bool gzip)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            if (headers != null)
                foreach (KeyValuePair<string, string> header in headers)
                    req.Headers.Add(header.Key, header.Value);
            // With GZip set, the request asks for gzip and the body is unpacked before it is read.
            if (gzip)
                req.AutomaticDecompression = DecompressionMethods.GZip;

            // Keys and values are percent-escaped, so "a b" = "x&y" becomes a%20b=x%26y; data must
            // not be null, and an empty one sends an empty body.
            byte[] body = Encoding.UTF8.GetBytes(string.Join("&",
                data.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))));
            using (Stream stream = req.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (WebResponse resp = req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
