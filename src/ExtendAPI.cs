/*
 * Sends JSON method calls over HTTPS to the host's /json endpoint, authenticated with the
 * extension and password, and returns the response's result token. Any exception during a call
 * raises Error with code EX-100 and returns null. Callers therefore test for null rather than
 * catch. getMyInfo reads the server UUID and account id through this path, and changeUser
 * retargets later calls.
 */
using System;
using System.Net;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvato.Switchvox
{
    public class ExtendAPI
    {
        private string host;
        private string extension;
        private string password;

        public event EventHandler<ErrorEventArgs> Error;
        
        public ExtendAPI(string host, string extension, string password)
        {
            this.host = host;
            this.extension = extension;
            this.password = password;
        }

        private void raiseError(ErrorEventArgs e)
        {
            if (Error != null) { Error(this, e); }
        }

        private JToken call(string method, string parameters)
        {
            try
            {
                WebClient client = new WebClient();
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Credentials = new NetworkCredential(extension, password);

                // The method name sits inside single quotes and parameters is pasted in raw, so
                // text that breaks the JSON fails at JObject.Parse and ends as EX-100.
                string requestBodyString = JsonConvert.SerializeObject(JObject.Parse(
                    @"
                {
                    'request':
                    {
                        'method':'" + method + @"',
                        'parameters':" + parameters + @"
                    }
                }"));

                string responseString = client.UploadString("https://" + host + "/json", requestBodyString);
                // A reply with no response object throws on the next line and reports EX-100. A
                // reply whose response lacks result returns null with no Error raised.
                JObject responseObject = (JObject)JObject.Parse(responseString)["response"];

                return responseObject["result"];
            }
            catch (Exception ex)
            {
                raiseError(new ErrorEventArgs("EX-100", ex.Message));
                return null;
            }
        }

        public void changeUser(string host, string extension, string password)
        {
            this.host = host;
            this.extension = extension;
            this.password = password;
        }

        public Dictionary<string, string> getMyInfo()
        {
            string parametersString = "{}";
            JToken myInfoResult = call("switchvox.users.getMyInfo", parametersString);
            // Null here means the call has already raised its error.
            if (myInfoResult == null) { return null; }

            Dictionary<string, string> myInfo = new Dictionary<string, string>();

            JToken myExtension = myInfoResult["extension"];

            myInfo.Add("serverUUID", (string)myExtension["server_uuid"]);
            myInfo.Add("accountID", (string)myExtension["account_id"]);

            return myInfo;
        }
    }
}
