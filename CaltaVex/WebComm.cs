/*
 * Sends one form field by HTTP POST through WebClient and returns the server's reply decoded as
 * UTF-8. The two overloads differ only in the value they post and in what they return on failure.
 */
using System;
using System.Text;
using System.Windows.Forms;

using System.Net;
using System.Net.Sockets;



using System.Collections.Specialized;

namespace CaltaVex {
    class WebComm {


        /// <summary>
        /// On any exception this returns the string "empty" rather than null, so callers cannot
        /// tell a failure from a server reply of "empty".
        /// </summary>
        public static string fastPHPpost(string URL, string postQ, string postD) {

            var wc = new System.Net.WebClient();
            try {
                var values = new NameValueCollection();
                values[postQ] = postD;

                var response = wc.UploadValues(URL, "POST", values);
                var responseString = Encoding.UTF8.GetString(response);
                wc.Dispose();
                return responseString;
            } catch (Exception) {
                wc.Dispose();
                return "empty";
            }
        }

        public static string fastPHPpost(string URL, string postQ) {
            var wc = new System.Net.WebClient();
            try {
                var values = new NameValueCollection();
                // With no value supplied, the literal "empty" is posted under the field name.
                values[postQ] = "empty";

                var response = wc.UploadValues(URL, "POST", values);
                var responseString = Encoding.UTF8.GetString(response);
                wc.Dispose();
                return responseString;
            } catch (Exception) {
                wc.Dispose();
                // Unlike the three-argument overload, failure here yields null.
                return null;
            }
        }
    }
}
