/*
 * Runs a loopback-only HTTP listener on a fixed port that either records a port binding or
 * redirects callers to a bound port. Run loops on GetContext and hands each request to the thread
 * pool, where ProcessRequest calls ResponderMethod and always closes the output stream. A POST to
 * dp/register with a body like Port=8080 stores that port in the DispatcherService against the
 * caller's TCP source port. Any other request looks its source port up there and is redirected to
 * the stored port or answered 404. Stop cancels a token whose callback stops the listener and the
 * session cleaner.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading;

namespace ecarddispatcher
{
    public class WebServer
    {
        /// <summary>
        /// Fixed listening port; it goes into the prefix and into the StartServer log event.
        /// </summary>
        private const int port = 24727;

        private string prefix;
        private readonly HttpListener _listener = new HttpListener();

        private DispatcherService dpService = new DispatcherService();

        private SessionCleaner sessionCleaner = new SessionCleaner(60);

        /// <summary>
        /// Cancelling this token is the only path to ShutdownServer, through the callback
        /// registered in the constructor.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        public WebServer()
        {
            prefix = "http://127.0.0.1:" + port + "/";

            if (!HttpListener.IsSupported)
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");

            _listener.Prefixes.Add(prefix);
            // The listener starts here, so the port is taken on construction; Start only begins
            // the accept loop.
            _listener.Start();
            cts.Token.Register(() => ShutdownServer());
        }

        public void Start()
        {
            // Run blocks in GetContext, so it gets its own task and Start returns at once.
            Task.Factory.StartNew(() => Run());
            DispatcherEventSource.Log.StartServer(port);
        }

        public void Stop()
        {
            cts.Cancel();
            // Cancel runs the registered ShutdownServer callback on this thread before returning,
            // so this wait sees an already cancelled token.
            cts.Token.WaitHandle.WaitOne();
        }

        private void Run()
        {
            try
            {
                sessionCleaner.StartCleanTask();

                // Once ShutdownServer stops the listener, the pending GetContext throws and the
                // empty catch ends the loop and the task.
                while (_listener.IsListening)
                {
                    // GetContext is evaluated before queuing, so the loop waits here for each
                    // connection while handling runs in parallel on pool threads.
                    ThreadPool.QueueUserWorkItem(c =>
                    {
                        HttpListenerContext ctx = c as HttpListenerContext;
                        ProcessRequest(ctx);
                    }, _listener.GetContext());
                }
            }
            catch { } 
        }

        private void ProcessRequest(HttpListenerContext ctx)
        {
            try
            {
                ResponderMethod(ctx);
            }
            catch (Exception e)
            {
                DispatcherEventSource.Log.Error(e.ToString());
                // Setting the status throws when a body was already written or the response is
                // closed (as Mono does after answering 411 itself); that is only logged, so it
                // does not escape the pool thread and end the service.
                try
                {
                    SendResponse(ctx, "An error was encountered.", 500);
                }
                catch (Exception sendError)
                {
                    DispatcherEventSource.Log.Error(sendError.ToString());
                }
            }
            finally
            {
                // Closing in finally ends every response, including redirects, errors and register
                // results that wrote no body.
                ctx.Response.OutputStream.Close();
            }
        }

        private void ShutdownServer()
        {
            _listener.Stop();
            _listener.Close();

            sessionCleaner.StopCleanTask();

            DispatcherEventSource.Log.StopServer();
        }

        private void ResponderMethod(HttpListenerContext ctx)
        {
            HttpListenerRequest request = ctx.Request;

            var method = request.HttpMethod;
            var url = request.Url;
            var remoteEndPoint = request.RemoteEndPoint.ToString();

            DispatcherEventSource.Log.Request(url.PathAndQuery, method, remoteEndPoint);

            // The whole absolute URI must match, so a query string on the register path sends the
            // request to the redirect branch.
            if (method.Equals("POST") && url.AbsoluteUri.Equals(prefix + "dp/register")) // RegisterPort
            {
                if (request.HasEntityBody)
                {
                    using (System.IO.Stream body = request.InputStream)
                    {
                        using (var reader = new System.IO.StreamReader(body, request.ContentEncoding))
                        {
                            string postbody = reader.ReadToEnd();

                            // The body must end in port= and digits, in any letter case;
                            // "Port=8080" matches, "Port=80a" does not.
                            Regex portRegex = new Regex(@"port=\d+$",
                                RegexOptions.IgnoreCase);
                            if (!portRegex.IsMatch(postbody))
                            {
                                SendResponse(ctx, "POST body is not in the right format (Port=x).", 400);
                                return;
                            }

                            // Takes the text after the first '='; for "Port=8080" that is "8080",
                            // but for "a=1&port=5" it is "1&port", which fails to parse and gives
                            // the 400 below.
                            if (int.TryParse(postbody.Split('=')[1], out int localPort))
                            {
                                if (localPort >= 1 && localPort <= 65535)
                                {
                                    DispatcherEventSource.Log.Information("Remote port = " + ctx.Request.RemoteEndPoint.Port);
                                    // The binding is keyed on the caller's TCP source port, the
                                    // same value the redirect branch passes to
                                    // GetNewListeningPort.
                                    var regStatus = RegisterPortBinding(localPort, ctx.Request.RemoteEndPoint.Port);
                                    // Any code other than these three leaves the status at its
                                    // default of 200 and writes no body.
                                    switch (regStatus)
                                    {
                                        case 204:
                                            SendResponse(ctx, "Port successfully bound.", 204);
                                            break;
                                        case 403:
                                            SendResponse(ctx, "Port binding was not possible because the port is already in use.", 403);
                                            break;
                                        case 404:
                                            SendResponse(ctx, "Port binding was not possible. Maybe process is not running?", 404);
                                            break;
                                    }
                                }
                                else
                                {
                                    SendResponse(ctx, "Specified port is not in the admissible range!", 400);
                                }
                            }
                            else
                            {
                                SendResponse(ctx, "No valid port specified!", 400);
                            }
                        }
                    }
                }
                else
                {
                    SendResponse(ctx, "No Body in POST!", 400);
                }
            }
            else
            {
                int remotePort = ctx.Request.RemoteEndPoint.Port;

                // A result of zero or less means no binding exists for this source port.
                int newPort = dpService.GetNewListeningPort(remotePort);

                if(newPort > 0)
                {
                    Redirect(ctx, newPort);
                }
                else
                {
                    SendResponse(ctx, "No port binding was found.", 404);
                }
            }
        }

        private int RegisterPortBinding(int port, int remotePort)
        {
            return dpService.Register(port, remotePort);
        }

        private void Redirect(HttpListenerContext ctx, int port)
        {
            string redirectUrl = new UriBuilder(ctx.Request.Url)
            {
                Port = port
            }.ToString();

            ctx.Response.RedirectLocation = redirectUrl;
            // Redirect sets the 302 status and Location header; no body is written, and
            // ProcessRequest closes the stream.
            ctx.Response.Redirect(redirectUrl);

            var remoteEndPoint = ctx.Request.RemoteEndPoint.ToString();

            DispatcherEventSource.Log.Redirect(redirectUrl, remoteEndPoint);
        }

        private void SendResponse(HttpListenerContext ctx, string message, int status)
        {
            // The status has to be set before the body, because headers go out with the first
            // Write; once a body exists this assignment throws, which the catch in ProcessRequest
            // logs.
            ctx.Response.StatusCode = status;

            var remoteEndPoint = ctx.Request.RemoteEndPoint.ToString();

            // A null message sends only the status and logs no Response event.
            if (message != null)
            {
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(message);
                ctx.Response.ContentLength64 = buffer.Length;
                ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);

                DispatcherEventSource.Log.Response(message, status, remoteEndPoint);
            }
        }
    }
}
