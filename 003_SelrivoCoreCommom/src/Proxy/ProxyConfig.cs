/*
 * Stores proxy settings as values under a "Proxy" subkey of the app's user registry key and
 * applies them to the process-wide default WebRequest proxy. Each property reads or writes the
 * registry on every access; nothing is cached. Call ApplyChanges after saving the properties.
 * VerifyConnection then fetches a fixed page through whatever default proxy is current.
 */
using System;
using System.IO;
using System.Net;
using Selrivo.Core.Commom.RegistryData;
using Microsoft.Win32;

namespace Selrivo.Core.Commom.Proxy;
public class ProxyConfig {
    private const string PROXY_TEST_PAGE = "https://www.lottery-app.example";

    public const string REG_USING_PROXY_KEY = "UsingProxy";
    public const string REG_USING_LOGIN_KEY = "UsingLogin";
    public const string REG_LOGIN_KEY = "Login";
    public const string REG_PASSWORD_KEY = "Password";

    /// <summary>
    /// CreateSubKey opens the subkey, creating it if missing, on each access, so loads and saves
    /// never meet an absent key.
    /// </summary>
    private RegistryKey ProxyKey => AppRegistry.Instance.UserKey.CreateSubKey("Proxy");

    private void SaveValue(string keyName, object val) => ProxyKey.SetValue(keyName, val);

    private object LoadValue(string keyName, object defaultVal) => ProxyKey.GetValue(keyName, defaultVal);

    public bool UsingProxy {
        get {
            // SetValue stores a bool as the string "True" or "False", which Convert.ToBoolean
            // parses back; a missing value reads as "False", i.e. false.
            return Convert.ToBoolean(LoadValue(REG_USING_PROXY_KEY, bool.FalseString));
        }
        set {
            SaveValue(REG_USING_PROXY_KEY, value);
        }
    }

    public bool UsingLogin {
        get {
            return Convert.ToBoolean(LoadValue(REG_USING_LOGIN_KEY, bool.FalseString));
        }
        set {
            SaveValue(REG_USING_LOGIN_KEY, value);
        }
    }

    public string Password {
        get {
            return Convert.ToString(LoadValue(REG_PASSWORD_KEY, string.Empty));
        }
        set {
            SaveValue(REG_PASSWORD_KEY, value);
        }
    }

    public string Login {
        get {
            return Convert.ToString(LoadValue(REG_LOGIN_KEY,string.Empty));
        }
        set {
            SaveValue(REG_LOGIN_KEY, value);
        }
    }

    /// <summary>
    /// Returns true only if the whole response body could be read. On any exception it returns
    /// false and writes the exception message into errorMessage, which is left untouched on
    /// success.
    /// </summary>
    public bool VerifyConnection(ref string errorMessage) {
        try {
            using (var responseStream = new StreamReader(
                WebRequest.Create(PROXY_TEST_PAGE)
                .GetResponse()
                .GetResponseStream())) {
                responseStream.ReadToEnd();
            }
            return true;
        } catch (Exception e) {
            errorMessage = e.Message;
        }
        return false;
    }

    public void ApplyChanges() {
        if (UsingProxy) {
            // The proxy address comes from the OS settings; only the credentials come from the
            // stored values.
            var proxy = WebRequest.GetSystemWebProxy();
            if (UsingLogin) {
                var networkCredential = new NetworkCredential();
                networkCredential.UserName = Login;
                networkCredential.Password = Password;
                proxy.Credentials = networkCredential;
            }
            WebRequest.DefaultWebProxy = proxy;
        } else {
            // A null default proxy makes later WebRequests connect directly.
            WebRequest.DefaultWebProxy = null;
        }
    }
}
