/*
 * Sends a POST with a form-urlencoded body to a URL and returns the response body as a string. The
 * query is written into the body as UTF-8 bytes and the response is decoded with Encoding.Default.
 * Any exception along the way yields an empty string, and the finally block closes whatever
 * streams were opened.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace BRIVONOR.UTIL
{
    public class Web
    {
        public string GetPage(string url, string query)
        {
            Stream out_strm = null;
            WebResponse httpResponse = null;
            StreamReader reader = null;

            try
            {
            WebRequest httpRequest = WebRequest.Create(url);

            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/x-www-form-urlencoded";

            StringBuilder buf = new StringBuilder();
            int at = 0;
            char[] bad = new char[] { '?', '=', '&' };
            int pos;
            byte[] postData= null;

            if(query != null)
            {
                // Copies the query up to each '?', '=' or '&' and then that character, so the body
                // equals the query; e.g. "a=1&b=2" is appended as "a", "=", "1", "&", "b", "=",
                // "2".
                while(at < query.Length)
                {
                    pos = query.IndexOfAny(bad,at);
                    if( pos==(-1))
                    {
                        buf.Append(query.Substring(at,query.Length-at));
                        break;
                    }

                    buf.Append(query.Substring(at,pos-at));
                    buf.Append(query.Substring(pos,1));
                    at = pos+1;
                }

                postData = System.Text.Encoding.UTF8.GetBytes(buf.ToString());

                // ContentLength must be set before GetRequestStream is called; with a null query
                // it is 0 and no body is written.
                httpRequest.ContentLength = postData.Length;

                out_strm = httpRequest.GetRequestStream();
                out_strm.Write(
                    postData,
                    0,
                    postData.Length);
                out_strm.Close();
            }
            else
            {
                httpRequest.ContentLength = 0;
            }

            httpResponse = httpRequest.GetResponse();

            Stream stream = httpResponse.GetResponseStream();

            Encoding encode = System.Text.Encoding.Default;

            // Create the reader using the indicated encoding
            reader = new StreamReader(stream, encode);

            // load the buffer
            const int CHUNK_SIZE = 256;
            char[] buffer = new char[CHUNK_SIZE];
            // Reads at most 256 characters per call, and Read returns 0 only at the end of the
            // stream.
            int read = reader.Read(buffer, 0, CHUNK_SIZE);

            // initialize the String Builder
            StringBuilder response = new StringBuilder();

            // loop until every byte is read
            while(read>0)
            {
                // add to the letters in string builder
                response.Append(new String(buffer, 0, read));
                // reload the buffer
                read = reader.Read(buffer, 0, CHUNK_SIZE);
            }
            return response.ToString();
            }
            catch
            {
                // Any failure returns an empty string, including a non-success HTTP status that
                // makes GetResponse throw, so callers cannot tell an error from an empty page.
                return "";
            }
            finally
            {
                if (out_strm != null)
                    out_strm.Close();
                if (httpResponse != null)
                    httpResponse.Close();
                if (reader != null)
                    reader.Close();
            }
        }
    }
}
