using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Answers a single non-OPTIONS request with the file, then shuts the listener down, so each call
/// serves at most one download.
/// </summary>
internal static class LocalFileServer
{

    /// <summary>
    /// Begin serving a copy of the specified local file, at the specified host address,
    /// using the specified content type header.
    /// </summary>
    /// <param name="filePath">The full path of the local file to serve.</param>
    /// <param name="contentType">The content type header to use when serving the file.</param>
    /// <param name="hostAddress">An HTTP prefix, following the format specified for the
    /// <see cref="HttpListener"/> class.</param>
    /// <param name="timeoutMillis">The number of milliseconds to wait for a connection, after which
    /// waiting is cancelled and the listener is closed.</param>
    /// <param name="logFn">Optional callback receiving log messages.</param>
    public static bool BeginServe(
            string filePath,
            string contentType = "model/gltf-binary",
            string hostAddress = "http://localhost:9099/",
            int timeoutMillis = 20000,
            Action<string> logFn = null)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(hostAddress);

        try
        {
            listener.Start();

        }
        catch(Exception e)
        {
            if(logFn != null) logFn("Failed to start http listener");
            if(logFn != null) logFn(e.ToString());
            // Start failed, so no serving task is scheduled and false tells the caller nothing
            // will be served.
            if(listener != null) listener.Abort();
            return false;
        }

        var tcs = new CancellationTokenSource();
        // One token bounds the whole exchange: waiting through any number of OPTIONS requests and
        // writing the body.
        tcs.CancelAfter(timeoutMillis);
        CancellationToken responseCancellationToken = tcs.Token;

        Task.Factory.StartNew(() =>
        {
            try
            {
                Task<HttpListenerContext> result;
                HttpListenerResponse response;

                // skip OPTIONS requests
                while (true)
                {
                    result = listener.GetContextAsync();
                    result.Wait(responseCancellationToken);
                    response = result.Result.Response;
                    // Added before the method check so preflight OPTIONS replies also carry the
                    // allow-origin header.
                    response.AppendHeader("Access-Control-Allow-Origin", "*");
                    if(logFn != null) logFn("Received connection request (" + result.Result.Request.HttpMethod + ").");
                    if (result.Result.Request.HttpMethod != "OPTIONS") break;
                    else response.Close();
                }

                // Read only once a real request arrives, so the bytes reflect the file at that
                // moment; a read failure falls through to the catch below.
                var content = File.ReadAllBytes(filePath);
                response.ContentType = contentType;   
                response.ContentLength64 = content.Length;
                response.OutputStream.WriteAsync(content, 0, content.Length).Wait(responseCancellationToken);
                response.Close();
                if(logFn != null) logFn($"Served file of {(long)content.Length} bytes.");
                Task.Delay(1000).Wait(); // wait for a little while so the receiver can get the message.
                if(logFn != null) logFn("Closing server.");
            }
            catch (Exception e)
            {
                if (responseCancellationToken.IsCancellationRequested)
                {
                    // With the default 20000 ms this reports 20s.
                    if(logFn != null) logFn($"Timed out after {timeoutMillis/1000.0}s while waiting for a connection.");
                }
                else
                {
                    if(logFn != null) logFn("Error while waiting for listener context");
                    if(logFn != null) logFn(e.ToString());
                }
            }
            finally
            {
                if(listener != null) listener.Close();
            }
        }, responseCancellationToken);
        // True only means the listener started; serving happens later on the background task.
        return true;
    }
}
