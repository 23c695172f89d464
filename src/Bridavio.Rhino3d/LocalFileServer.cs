/*
 * Serves a single file over HTTP from a local listener for one non-OPTIONS request, then shuts
 * down. BeginServe starts the listener synchronously and returns at once, while the accept loop
 * runs on a background task bounded by a timeout. The caller therefore learns only whether the
 * listener started; later progress and errors arrive through the optional log callback.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

internal static class LocalFileServer
{
    public static bool BeginServe(string filePath, string contentType = "model/gltf-binary", string hostAddress = "http://localhost:9099/", int timeoutMillis = 20000, Action<string> logFn = null)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(hostAddress);
        try
        {
            listener.Start();
        }
        catch (Exception e)
        {
            logFn?.Invoke("Failed to start http listener");
            logFn?.Invoke(e.ToString());
            listener?.Abort();
            return false;
        }
        // One token bounds both the wait for a connection and the file write. After timeoutMillis,
        // e.g. 10000, a pending wait throws and the timeout message is logged.
        CancellationTokenSource cts = new CancellationTokenSource();
        cts.CancelAfter(timeoutMillis);
        CancellationToken responseCancellationToken = cts.Token;
        Task.Factory.StartNew(() =>
        {
            try
            {
                while (true)
                {
                    var task = listener.GetContextAsync();
                    task.Wait(responseCancellationToken);
                    var response = task.Result.Response;
                    // Lets a page from any origin fetch the model.
                    response.AppendHeader("Access-Control-Allow-Origin", "*");
                    logFn?.Invoke($"Received connection request ({task.Result.Request.HttpMethod}).");
                    // Preflight OPTIONS requests get an empty reply, and the loop keeps waiting
                    // for the real request.
                    if (task.Result.Request.HttpMethod == "OPTIONS")
                    {
                        response.Close();
                    }
                    else
                    {
                        // The file is read at request time, so it must still exist when the viewer
                        // connects.
                        byte[] bytes = File.ReadAllBytes(filePath);
                        response.ContentType = contentType;
                        response.ContentLength64 = bytes.Length;
                        response.OutputStream.WriteAsync(bytes, 0, bytes.Length).Wait(responseCancellationToken);
                        response.Close();
                        logFn?.Invoke($"Served file of {bytes.Length} bytes.");
                        // Give user a moment to check content loads in a browser
                        // before closing the server.
                        Task.Delay(1000).Wait();
                        logFn?.Invoke($"Closing server.");
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                if (responseCancellationToken.IsCancellationRequested)
                {
                    logFn?.Invoke($"Timed out after {timeoutMillis / 1000.0}s while waiting for a connection.");
                }
                else
                {
                    logFn?.Invoke("Error while waiting for listener context");
                    logFn?.Invoke(e.ToString());
                }
            }
            finally
            {
                // Closing the listener in finally frees the port after success, timeout or error.
                listener?.Close();
            }
        }, responseCancellationToken);
        return true;
    }
}
