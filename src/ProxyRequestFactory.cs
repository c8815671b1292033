/*
 * Routes System API requests through the hosting page instead of sending them directly. The caller
 * writes post text into the stream that EndGetRequestStream returns, then calls BeginGetResponse,
 * and each poll hands that text and a token to the page's RunProxy function. A reply starting with
 * "<?xml" is the response; a number is a token meaning the answer is still pending, and polling
 * resumes whenever ExternalHostApp raises NewViewDataAvailable. Completion is signalled through an
 * IAsyncResult whose callback is queued on the dispatcher, after which EndGetResponse returns the
 * XML or rethrows the failure.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Browser;
using NationalInstruments.SystemApi;

namespace NationalInstruments.Config.MAX
{
    // Browser Interface
    public class ProxyRequestFactory : IRequestFactory
    {

        /// <summary>
        /// Only RequireEncryptionName is used in this file: it is the form field prepended to
        /// every proxied post body.
        /// </summary>
        private const string RedirectTargetName = "RedirectTarget";
        private const string TargetMacAddressName = "TargetMacAddress";
        private const string IsTargetConnectedName = "IsTargetConnected";
        private const string IsWebServerRunningName = "IsWebServerRunning";
        private const string IsLockedName = "IsLocked";
        private const string LockPassword = "LockPassword";
        private const string NIAuthPassword = "NIAuthPassword";
        private const string NIAuthUsername = "NIAuthUsername";
        private const string RequireEncryptionName = "RequireEncryption";

        /// <summary>
        /// Stored and exposed through Framework; the requests built here do not read it.
        /// </summary>
        private mxSysFramework _framework;

        public ProxyRequestFactory(mxSysFramework framework)
        {
            _framework = framework;
        }

        public mxSysFramework Framework
        {
            get { return _framework; }
        }

        /// <summary>
        /// None of the three factory methods uses the host. Open and authenticated requests both
        /// mark their post data as unencrypted, and only CreateEncryptedRequest passes true.
        /// </summary>
        public IRequest CreateOpenRequest(string host)
        {
            return new ProxyWebRequest(false);
        }
        public IRequest CreateAuthenticatedRequest(string host)
        {
            return new ProxyWebRequest(false);
        }
        public IRequest CreateEncryptedRequest(string host)
        {
            return new ProxyWebRequest(true);
        }

        /// <summary>
        /// Completion sets the flag, signals the wait handle and then queues the callback, so
        /// waiting callers and callback users both see a finished result.
        /// </summary>
        private class AsyncResult : IAsyncResult
        {
            private AsyncCallback _callback;
            private object _state;
            private bool _complete;
            private Exception _exception;
            private System.Threading.ManualResetEvent _completeEvent;

            public AsyncResult(AsyncCallback callback, object state)
            {
                _callback = callback;
                _state = state;
                _completeEvent = new System.Threading.ManualResetEvent(false);
            }

            #region IAsyncResult Members

            public object AsyncState
            {
                get { return _state; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get { return _completeEvent; }
            }

            /// <summary>
            /// Reported as false even when the operation finishes inside the Begin call, because
            /// the callback is always queued rather than run inline.
            /// </summary>
            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return _complete; }
            }
            #endregion

            public void ThrowExceptionIfEncountered()
            {
                if (_exception != null)
                { throw _exception; }
            }

            /// <summary>
            /// The exception is stored before completion so that the End call, run from the
            /// callback, can rethrow it.
            /// </summary>
            public void CompleteOperation(Exception e)
            {
                _exception = e;
                CompleteOperation();
            }

            /// <summary>
            /// The flag and event are set before the callback is queued, so an End call made from
            /// the callback finds IsCompleted true.
            /// </summary>
            public void CompleteOperation()
            {
                _complete = true;
                _completeEvent.Set();
                InvokeCallback();
            }

            private void InvokeCallback()
            {
                // BeginInvoke only queues the delegate, so the callback runs later on the
                // dispatcher thread, never inside the caller's Begin method.
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    if (_callback != null)
                    {
                        _callback(this);
                    }
                });
            }
        }

        private class RequestStreamAsyncResult : AsyncResult
        {
            public RequestStreamAsyncResult(AsyncCallback callback, object state)
                : base(callback, state)
            {
            }
        }

        private class ResponseAsyncResult : AsyncResult
        {
            private ProxyWebRequest _request;

            /// <summary>
            /// Starts at 0 for the first poll and then holds the token the page returned, which is
            /// passed back on the next poll.
            /// </summary>
            private int _requestToken;
            private bool _isWaiting;

            public ResponseAsyncResult(ProxyWebRequest request, AsyncCallback callback, object state)
                : base(callback, state)
            {
                _request = request;
            }

            /// <summary>
            /// Example: the first poll sends token 0 and the page answers "42", so the token
            /// becomes 42 and the handler is subscribed. The next NewViewDataAvailable polls with
            /// 42, the page returns XML, RunProxy yields 0, and the handler is removed before
            /// completion. Any exception also unsubscribes and completes the result with that
            /// error.
            /// </summary>
            public void CheckProxy()
            {
                try
                {
                    _requestToken = _request.RunProxy(_requestToken);

                    if (_requestToken == 0)
                    {
                        StopWaitingIfNeeded();

                        CompleteOperation();
                    }
                    else
                    {
                        StartWaitingIfNeeded();
                    }
                }
                catch (Exception e)
                {
                    StopWaitingIfNeeded();

                    CompleteOperation(e);
                }
            }

            private void ExternalHostApp_NewViewDataAvailable(object sender, EventArgs e)
            {
                CheckProxy();
            }

            /// <summary>
            /// The _isWaiting guard subscribes the handler only once, so repeated pending polls do
            /// not stack duplicate subscriptions.
            /// </summary>
            private void StartWaitingIfNeeded()
            {
                if (!_isWaiting)
                {
                    ExternalHostApp.Current.NewViewDataAvailable += ExternalHostApp_NewViewDataAvailable;
                    _isWaiting = true;
                }
            }

            private void StopWaitingIfNeeded()
            {
                if (_isWaiting)
                {
                    ExternalHostApp.Current.NewViewDataAvailable -= ExternalHostApp_NewViewDataAvailable;
                    _isWaiting = false;
                }
            }
        }

        enum RequestOperation
        {
            GetRequestStream = 0,
            GetResponse = 1,
        }

        private class ProxyWebRequest : IRequest
        {
            private bool _encryptPostData;
            private MemoryStream _utf8PostData;
            private string _response;

            public ProxyWebRequest(bool encryptPostData)
            {
                _encryptPostData = encryptPostData;
            }

            #region IRequest Members

            /// <summary>
            /// No network work is needed to get a stream, so the result completes at once; the
            /// callback still arrives later through the dispatcher.
            /// </summary>
            public virtual IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
            {
                RequestStreamAsyncResult asyncResult = new RequestStreamAsyncResult(callback, state);

                asyncResult.CompleteOperation();

                return asyncResult;
            }

            /// <summary>
            /// Example: an encrypted request with post data "a=b" becomes
            /// "RequireEncryption=1&amp;a=b".
            /// </summary>
            public virtual string TransformPostData(string postData)
            {
                return string.Format("{0}={1}&{2}", RequireEncryptionName, _encryptPostData ? 1 : 0, postData);
            }

            public virtual Stream EndGetRequestStream(IAsyncResult asyncResult)
            {
                if (!(asyncResult is RequestStreamAsyncResult))
                {
                    throw new ArgumentException("Incorrect async result", "asyncResult");
                }

                // Each call replaces the buffer, and RunProxy reads whatever was written here, so
                // this must be called before BeginGetResponse.
                _utf8PostData = new MemoryStream();

                return _utf8PostData;
            }

            public virtual IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
            {
                ResponseAsyncResult asyncResult = new ResponseAsyncResult(this, callback, state);

                // The first poll runs synchronously here on the caller's thread; if the page
                // already has the answer, the result completes before it is returned.
                asyncResult.CheckProxy();

                return asyncResult;
            }

            public virtual string EndGetResponse(IAsyncResult asyncResult)
            {
                ResponseAsyncResult responseResult = asyncResult as ResponseAsyncResult;
                if (!(asyncResult is ResponseAsyncResult))
                {
                    throw new ArgumentException("Incorrect async result", "asyncResult");
                }

                // Throws instead of blocking, so callers must wait for the callback or the wait
                // handle first.
                if (!responseResult.IsCompleted)
                {
                    throw new InvalidOperationException("Response not yet complete");
                }
                responseResult.ThrowExceptionIfEncountered();

                return _response;
            }

            public virtual void Abort()
            {
            }

            #endregion

            public int RunProxy(int requestToken)
            { 
                // ToArray still works after the writer has closed the stream, and it copies the
                // whole buffer regardless of the stream position.
                byte[] bufferData = _utf8PostData.ToArray();
                string postData = System.Text.Encoding.UTF8.GetString(bufferData, 0, bufferData.Length);

                string result = ExternalHostApp.Current.External.Invoke("RunProxy", postData, requestToken) as string;

                // A null or empty reply is treated as a failure and ends polling through the
                // exception handler in CheckProxy.
                if (string.IsNullOrEmpty(result))
                {
                    throw new InvalidOperationException();
                }
                
                if (result.StartsWith("<?xml"))
                {
                    _response = result;
                    return 0;
                }

                // Any reply that is neither XML nor an integer throws here, which CheckProxy
                // likewise turns into a failed result.
                return int.Parse(result);
            }

        }

    }

}
