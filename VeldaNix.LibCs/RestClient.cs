using System.Net;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// A client of JSON web services.
    /// </summary>
    public class RestClient
    {
        /// <summary>
        /// GETs the URL and parses the body. Throws WebException when the request fails, and a
        /// JSON exception when the body is not JSON.
        /// </summary>
        public JSONObject GET_Json(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                return JSONObject.Parse(client.DownloadString(url));
            }
        }
    }
}
