/*
 * Decides whether an exception looks like a temporary network failure by walking it and its
 * InnerException chain. It returns true at the first timeout, at any I/O error, or at an HTTP
 * request error whose message contains one of three phrases.
 */
using System;
using System.IO;
using System.Net.Http;

namespace Eureka.Utils
{
    public static class NetworkErrorClassifier
    {
        public static bool IsTransientNetworkError(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is TimeoutException)
                    return true;

                if (current is HttpRequestException httpRequestException)
                {
                    var message = httpRequestException.Message;
                    // Matching is a case-sensitive substring search, so a differently worded
                    // message does not match. The loop then goes on to the inner exception, where
                    // an IOException can still be found.
                    if (message.Contains("network connection was lost")
                        || message.Contains("timed out")
                        || message.Contains("not connected to the Internet"))
                    {
                        return true;
                    }
                }

                if (current is IOException)
                    return true;
            }

            return false;
        }
    }
}
