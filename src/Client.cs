/*
 * Runs a small HTTP listener that turns GET requests on paths under /command/ into outgoing GET or
 * JSON POST calls against a base URL, and returns the remote body as plain text. MainLoop accepts
 * each context and passes it to ProcessRequest under a lock on the listener, so requests are
 * handled one at a time. ProcessCommand reads request headers into the target URL, timeout,
 * version and two tokens, then blocks on one Send method. The Send methods report back only
 * through the shared fields URLResponse, SendError and Error, which ProcessCommand reads right
 * after the wait.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;

namespace GProxy
{
    internal class Client
    {
        /// <summary>
        /// The prefix comes from GPROXY_PREFIX when it is set, otherwise a fixed host on Port;
        /// HttpListener requires a prefix to end with a slash.
        /// </summary>
        private readonly HttpListener Listener = new HttpListener() { Prefixes = { Environment.GetEnvironmentVariable("GPROXY_PREFIX") ?? $"http://203.0.113.10:{Port}/" } };
        private const int Port = 9003;
        /// <summary>
        /// In seconds; used for every POST and DELETE, and for GET when no time header is given.
        /// </summary>
        private readonly int DefaultTimeout = 5;
        /// <summary>
        /// Each url header value is appended to this by plain concatenation, so a value of markets
        /// gives this base followed directly by markets, with no separator added.
        /// </summary>
        private readonly string URL = Environment.GetEnvironmentVariable("GPROXY_URL") ?? "https://demo-api.ig.com/gateway/deal/";

        private string URLResponse;
        /// <summary>
        /// Version and the two tokens persist between requests: a request that omits the version, c
        /// or x header reuses the value left by an earlier one.
        /// </summary>
        private string SessionToken;
        private string SecurityToken;
        string Version;
        string Reply;
        string Error;
        /// <summary>
        /// Each Send method clears this on entry and sets it on any caught failure, with Error
        /// holding the text; ProcessCommand reads it after the wait.
        /// </summary>
        bool SendError = false;

        private readonly string APIKey = "YOUR_API_KEY";
        private readonly string CommandText = "command";

        /// <summary>
        /// Volatile because StopWebServer clears it from another thread while MainLoop polls it.
        /// </summary>
        private volatile bool _keepGoing = true;
        private Task? _mainLoop;


        public void StartWebServer()
        {
            // A second call while the loop is still running is ignored; once the loop has
            // completed, a new one is created.
            if (_mainLoop != null && !_mainLoop.IsCompleted)
            {
                return; //already running
            }
            // MainLoop runs synchronously up to its first await, so the listener has started
            // before this returns.
            _mainLoop = MainLoop();
        }

        public void StopWebServer()
        {
            // cancel the main loop
            _keepGoing = false;
            // Stopping under the same lock that wraps ProcessRequest waits for any request in
            // progress to finish; the stop then makes the pending GetContextAsync throw, which
            // ends the loop.
            lock (Listener)
            {
                Listener.Stop();
            }
            try
            {
                // Blocks until MainLoop has exited; its exceptions, and the null reference when
                // the server was never started, are swallowed.
                _mainLoop!.Wait();
            }
            catch
            {
                // ignored
            }
        }

        private async Task MainLoop()
        {
            Listener.Start();
            while (_keepGoing)
            {
                HttpListenerContext context;
                try
                {
                    context = await Listener.GetContextAsync();

                    lock (Listener)
                    {
                        // A context that arrives after the flag is cleared is left unprocessed.
                        if (_keepGoing)
                        {
                            ProcessRequest(context);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any other exception is swallowed and the loop goes on to the next context.
                    if (e is HttpListenerException)
                    {
                        break; // this gets thrown when the listener is stopped
                    }
                }
            }
        }

        /// <summary>
        /// Replies 404 to anything that is not a GET on a /command path, and 500 when processing
        /// throws; otherwise it keeps the default 200 and sends either the remote body or an Error:
        /// message as text.
        /// </summary>
        private void ProcessRequest(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                try
                {
                    // if the request is a GET request we want to handle it, else ignore it
                    bool handled = false;
                    string responseString = "";
                    if (context.Request.HttpMethod == "GET")
                    {
                        // get the url components and check if it contains the desired command
                        var absolutePath = context.Request.Url!.AbsolutePath;
                        // IndexOf returning 1 means the path starts with the command text right
                        // after the leading slash. Removing its length plus two drops both
                        // slashes: /command/sendget loses 9 characters, leaving sendget. A path of
                        // exactly /command is too short for the removal, which throws and becomes
                        // a 500.
                        if (absolutePath.IndexOf(CommandText) == 1)
                        {
                            // delete the command text to receive the required command
                            var Command = absolutePath.Remove(0, CommandText.Length + 2);

                            // process the rest of the url
                            if (ProcessCommand(Command, context.Request))
                            {
                                responseString = Reply;
                            }
                            else
                                responseString = "Error: " + Error;

                            // let the browser know we are sending plain text
                            response.ContentType = "text/plain";

                            // write the text into the response and close
                            var buffer = Encoding.UTF8.GetBytes(responseString);
                            // The length comes from the encoded bytes, not the string, since UTF-8
                            // may use several bytes per character.
                            response.ContentLength64 = buffer.Length;
                            response.OutputStream.Write(buffer, 0, buffer.Length);
                            // tell the calling method we handled the request successfully
                            handled = true;
                        }
                    }
                    // if we don't want to handle the request, let the browser know (e.g. if the url doesn't contain command)
                    if (!handled)
                    {
                        response.StatusCode = 404;
                    }
                }
                catch (Exception)
                {
                    // the request could not be processed (e.g. a bad header value), let the browser know
                    response.StatusCode = 500;
                }
            }
        }
        // process the command
        private bool ProcessCommand(string Command,HttpListenerRequest Request)
        {
            // With these empty defaults, a request without a url header sends to an empty URL;
            // that call fails and the failure is reported through Error.
            string sendURL = string.Empty;
            string sendBody = string.Empty;
            int sendTime = DefaultTimeout;

            switch (Command)
            {
                case "sendget":
                    // The switch compares case-sensitively, so header names must arrive in
                    // lowercase, and only the first value of each header is used.
                    foreach (var Key in Request.Headers.AllKeys)
                    {
                        var Data = Request.Headers.GetValues(Key);
                        switch (Key)
                        {
                            case "url":
                                sendURL = URL + Data![0];
                                break;
                            case "time":
                                // The value is in seconds; a non-numeric value makes int.Parse
                                // throw, which ProcessRequest turns into a 500.
                                sendTime = int.Parse(Data![0]);
                                break;
                            case "version":
                                Version = Data![0];
                                break;
                            case "c":
                                SessionToken = Data![0];
                                break;
                            case "x":
                                SecurityToken = Data![0];
                                break;
                        }
                    }
                    // Wait blocks this thread, and with it the listener lock, until the outgoing
                    // call ends; the outcome comes back through URLResponse and SendError rather
                    // than through the task.
                    SendURLGetAsync(sendURL, sendTime).Wait();
                    if (!SendError)
                    {
                        Reply = URLResponse;
                    }
                    else
                    {
                        return false;
                    }
                    break;

                // Same as sendget, except that body supplies the JSON payload and time is not
                // read.
                case "sendpost":
                    foreach (var Key in Request.Headers.AllKeys)
                    {
                        var Data = Request.Headers.GetValues(Key);
                        switch (Key)
                        {
                            case "url":
                                sendURL = URL + Data![0];
                                break;
                            case "body":
                                sendBody = Data![0];
                                break;
                            case "version":
                                Version = Data![0];
                                break;
                            case "c":
                                SessionToken = Data![0];
                                break;
                            case "x":
                                SecurityToken = Data![0];
                                break;
                        }
                    }
                    SendURLPostAsync(sendURL, sendBody).Wait();
                    if (!SendError)
                    {
                        Reply = URLResponse;
                    }
                    else
                    {
                        return false;
                    }
                    break;

                // Reads the same headers as sendpost.
                case "senddelete":
                    foreach (var Key in Request.Headers.AllKeys)
                    {
                        var Data = Request.Headers.GetValues(Key);
                        switch (Key)
                        {
                            case "url":
                                sendURL = URL + Data![0];
                                break;
                            case "body":
                                sendBody = Data![0];
                                break;
                            case "version":
                                Version = Data![0];
                                break;
                            case "c":
                                SessionToken = Data![0];
                                break;
                            case "x":
                                SecurityToken = Data![0];
                                break;
                        }
                    }
                    SendURLDeleteAsync(sendURL, sendBody).Wait();
                    if (!SendError)
                    {
                        Reply = URLResponse;
                    }
                    else
                    {
                        return false;
                    }
                    break;

                // Unknown commands, including the empty one left by a path of /command/, set
                // Error, and the caller replies with it.
                default:
                    Error = "Not valid command: " + Command;
                    return false;
            }
            return true;
        }
        // Send a GET message for a URL with timeout
        private async Task SendURLGetAsync(string SendURL, int Time)
        {
            // Cleared first so that a failure leaves an empty response instead of the previous
            // call's result.
            URLResponse = string.Empty;
            SendError = false;
            try
            {
                using (var client = new HttpClient())
                {
                    // A new client is made for each call with the caller's timeout; the four
                    // headers carry the persisted version, the key and the two tokens.
                    client.Timeout = TimeSpan.FromSeconds(Time);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Add("Version", Version);
                    client.DefaultRequestHeaders.Add("X-IG-API-KEY", APIKey);
                    client.DefaultRequestHeaders.Add("CST", SessionToken);
                    client.DefaultRequestHeaders.Add("X-SECURITY-TOKEN", SecurityToken);
                    // The body is read whatever the remote status code is, so an error response
                    // from the remote side reaches the caller as a normal reply.
                    using (HttpResponseMessage response = await client.GetAsync(SendURL))
                    {
                        using (HttpContent content = response.Content)
                        {
                            URLResponse = await content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch (TaskCanceledException err)
            {
                // HttpClient reports a timeout as a TaskCanceledException with a TimeoutException
                // inside; any other cancellation is labelled as such.
                if (err.InnerException is TimeoutException)
                {
                    Error = "Timeout: " + err.Message;
                }
                else
                {
                    Error = "Cancelation: " + err.Message;
                }
                SendError = true;
            }
            catch (Exception err)
            {
                Error = err.Message;
                SendError = true;
            }
        }
        // Send a POST message for a URL and body with timeout
        private async Task SendURLPostAsync(string SendURL, string SendBody)
        {
            URLResponse = string.Empty;
            SendError = false;
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(DefaultTimeout);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Add("Version", Version);
                    client.DefaultRequestHeaders.Add("X-IG-API-KEY", APIKey);
                    client.DefaultRequestHeaders.Add("CST", SessionToken);
                    client.DefaultRequestHeaders.Add("X-SECURITY-TOKEN", SecurityToken);
                    var bodyContent = new StringContent(SendBody);
                    // The body is passed through unchanged and labelled as JSON.
                    bodyContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (HttpResponseMessage response = await client.PostAsync(SendURL, bodyContent))
                    {
                        using (HttpContent content = response.Content)
                        {
                            URLResponse = await content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch (TaskCanceledException err)
            {
                if (err.InnerException is TimeoutException)
                {
                    Error = "Timeout: " + err.Message;
                }
                else
                {
                    Error = "Cancelation: " + err.Message;
                }
                SendError = true;
            }
            catch (Exception err)
            {
                Error = err.Message;
                SendError = true;
            }
        }
        // Send a DELETE message for a URL and body with timeout
        private async Task SendURLDeleteAsync(string SendURL, string SendBody)
        {
            URLResponse = string.Empty;
            SendError = false;
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(DefaultTimeout);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Add("Version", Version);
                    client.DefaultRequestHeaders.Add("X-IG-API-KEY", APIKey);
                    client.DefaultRequestHeaders.Add("CST", SessionToken);
                    client.DefaultRequestHeaders.Add("X-SECURITY-TOKEN", SecurityToken);
                    // The delete goes out as a POST carrying a _method header of DELETE, with the
                    // same JSON body handling as SendURLPostAsync.
                    client.DefaultRequestHeaders.Add("_method", "DELETE");
                    var bodyContent = new StringContent(SendBody);
                    bodyContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (HttpResponseMessage response = await client.PostAsync(SendURL, bodyContent))
                    {
                        using (HttpContent content = response.Content)
                        {
                            URLResponse = await content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch (TaskCanceledException err)
            {
                if (err.InnerException is TimeoutException)
                {
                    Error = "Timeout: " + err.Message;
                }
                else
                {
                    Error = "Cancelation: " + err.Message;
                }
                SendError = true;
            }
            catch (Exception err)
            {
                Error = err.Message;
                SendError = true;
            }
        }
    }
}
