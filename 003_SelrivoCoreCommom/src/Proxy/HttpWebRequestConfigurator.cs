/*
 * Sets a request to HTTP/1.0 without keep-alive.
 */
using System;
using System.Net;

namespace Selrivo.Core.Commom.Proxy;
public class HttpWebRequestConfigurator {
    private static readonly Version DEFAULT_VERSION = HttpVersion.Version10;

    public static void ConfigureHttpWebRequest(HttpWebRequest httpWebRequest) {
        httpWebRequest.ProtocolVersion = DEFAULT_VERSION;
        httpWebRequest.KeepAlive = false;
        // 3600000 ms is one hour.
        httpWebRequest.Timeout = 3600000;
    }
}
