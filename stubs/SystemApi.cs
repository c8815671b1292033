// Stand-in for the system framework client library (NationalInstruments.SystemApi): only the members that
// src/ uses. It reads the list of system experts from the target's web server. Not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NationalInstruments.SystemApi
{
    /// <summary>
    /// Creates web requests that carry the caller's authentication.
    /// </summary>
    public interface IAuthenticator
    {
        WebRequest CreateWebRequest(Uri uri);
    }

    /// <summary>
    /// An authenticator that the framework may ask for more than a web request.
    /// </summary>
    public interface IAuthenticator2 : IAuthenticator
    {
    }

    /// <summary>
    /// Creates the requests the framework sends to a target host.
    /// </summary>
    public interface IRequestFactory
    {
        IRequest CreateOpenRequest(string host);

        IRequest CreateAuthenticatedRequest(string host);

        IRequest CreateEncryptedRequest(string host);
    }

    /// <summary>
    /// One post to a target host: request stream, post data, then the reply text.
    /// </summary>
    public interface IRequest
    {
        IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state);

        Stream EndGetRequestStream(IAsyncResult asyncResult);

        string TransformPostData(string postData);

        IAsyncResult BeginGetResponse(AsyncCallback callback, object state);

        string EndGetResponse(IAsyncResult asyncResult);

        void Abort();
    }

    /// <summary>
    /// Result codes: 0 is success, errors are negative.
    /// </summary>
    public enum mxSysErrorCode
    {
        mxErrorSecurityAccessDenied = -2,
        mxErrorRequestFailed = -1,
    }

    /// <summary>
    /// Describes one system expert of a target.
    /// </summary>
    public class mxSysExpertInfo
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Receives the outcome of EnumSystemExperts.
    /// </summary>
    public delegate void mxSysEnumSystemExpertsCallback(IEnumerable<mxSysExpertInfo> experts, mxSysErrorCode result, object userData);

    /// <summary>
    /// Holds what the framework knows of the target and reads from it.
    /// </summary>
    public class mxSysFramework
    {
        private const string EnumSystemExpertsPostData = "Function=EnumSystemExperts";

        public IAuthenticator Authenticator { get; set; }

        public IRequestFactory RequestFactory { get; set; }

        public bool UseProxy { get; set; }

        public string TargetMacAddress { get; set; }

        public int ServerPort { get; set; }

        public bool IsTargetConnected { get; set; }

        public bool IsWebServerKnown { get; set; }

        public bool IsWebServerRunning { get; set; }

        /// <summary>
        /// Reads the experts of the resource "//HOST/service" and calls the callback once, with the
        /// reply's status and experts, or mxErrorRequestFailed when the exchange fails.
        /// </summary>
        public void EnumSystemExperts(string resource, mxSysEnumSystemExpertsCallback callback, object userData)
        {
            string[] parts = resource.TrimStart('/').Split('/', 2);
            Action<string> complete = reply => CompleteEnumSystemExperts(reply, callback, userData);

            if (RequestFactory == null)
            {
                Task.Run(() => complete(PostOverHttp(parts[0], parts[1])));
                return;
            }

            IRequest request = RequestFactory.CreateAuthenticatedRequest(parts[0]);
            request.BeginGetRequestStream(streamResult =>
            {
                try
                {
                    byte[] body = Encoding.UTF8.GetBytes(request.TransformPostData(EnumSystemExpertsPostData));
                    request.EndGetRequestStream(streamResult).Write(body, 0, body.Length);
                    request.BeginGetResponse(responseResult =>
                    {
                        string reply = null;
                        try
                        {
                            reply = request.EndGetResponse(responseResult);
                        }
                        catch (Exception)
                        {
                        }
                        complete(reply);
                    }, null);
                }
                catch (Exception)
                {
                    complete(null);
                }
            }, null);
        }

        private string PostOverHttp(string host, string service)
        {
            try
            {
                WebRequest request = Authenticator.CreateWebRequest(new Uri(string.Format("http://{0}:{1}/{2}", host, ServerPort, service)));
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes(EnumSystemExpertsPostData);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void CompleteEnumSystemExperts(string reply, mxSysEnumSystemExpertsCallback callback, object userData)
        {
            List<mxSysExpertInfo> experts = new List<mxSysExpertInfo>();
            mxSysErrorCode result;
            try
            {
                XElement root = XDocument.Parse(reply).Root;
                result = (mxSysErrorCode)(int)root.Attribute("status");
                experts.AddRange(root.Elements("Expert").Select(expert => new mxSysExpertInfo { Name = (string)expert.Attribute("name") }));
            }
            catch (Exception)
            {
                result = mxSysErrorCode.mxErrorRequestFailed;
                experts.Clear();
            }
            callback(experts, result, userData);
        }
    }
}
