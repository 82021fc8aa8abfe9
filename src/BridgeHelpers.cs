/*
 * Builds the login URL, gathers the host context and produces the JavaScript that links a WebView
 * page to the plugin. Context data from the assembly, Rhino and the OS is serialized with
 * camelCase names and embedded in a per-platform injection script. That script installs a bridge
 * object with postMessage, addEventListener and receive. Host-to-page messages go through
 * BuildBridgeReceiveScript, which calls receive and does nothing until the injection script has
 * installed the bridge. Page-to-host strings are turned back into JSON objects by
 * ParseIncomingBridgeMessage.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Rhino;

namespace BrateLin
{
    internal static class BridgeHelpers
    {
        internal static string GetServerUrl()
        {
            // The environment variable wins whenever it is set; otherwise the built-in default
            // base URL is returned.
            return Environment.GetEnvironmentVariable("BRATELIN_API_BASE_URL") ?? "https://plugin.example";
        }

        internal static string GetLoginUrl(string apiKey)
        {
            var baseUrl = GetServerUrl();
            var resolvedVersion = Uri.EscapeDataString(
                System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version?.ToString(3) ?? "1.0.0");
            // The platform enum name, for example "Win32NT", is escaped so it is safe as a query
            // value.
            var resolvedPlatform = Uri.EscapeDataString(Environment.OSVersion.Platform.ToString());

            // Without a key the URL only identifies the app, version and OS; with a key it also
            // carries the token and a callback path.
            if (string.IsNullOrEmpty(apiKey))
            {
                return $"{baseUrl}/login?appName=rhino"
                    + $"&version={resolvedVersion}&operatingSystem={resolvedPlatform}";
            }

            // The callback path is escaped, so "/lite-generator" is sent as "%2Flite-generator".
            var callbackUrl = Uri.EscapeDataString("/lite-generator");
            return $"{baseUrl}/login?token={apiKey}&callbackUrl={callbackUrl}"
                + $"&appName=rhino&version={resolvedVersion}&operatingSystem={resolvedPlatform}";
        }

        internal static ClientContextData CreateContextData()
        {
            var pluginVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "1.0.0";

            return new ClientContextData
            {
                PluginVersion = pluginVersion,
                AppName = "rhino",
                AppVersion = RhinoApp.Version.ToString(),
                OperatingSystem = Environment.OSVersion.Platform.ToString(),
                OsVersion = Environment.OSVersion.Version.ToString(),
                Architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                IsInternetConnected = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
            };
        }

        internal static string SerializeCamel(object value)
        {
            // The camelCase resolver turns C# names such as PluginVersion into pluginVersion, the
            // names the injected scripts expose to the page.
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            return JsonConvert.SerializeObject(value, settings);
        }

        internal static string BuildWindowsBridgeInjectionScript(ClientContextData contextData)
        {
            var jsonContext = SerializeCamel(contextData);
            // The context is reassigned on every run, but the bridge is built only once because of
            // the __bratelinBridge guard. The native chrome.webview is captured before
            // window.chrome.webview is replaced by the bridge, so postMessage still reaches the
            // real host object and does not call itself. receive wraps the data as { data } and
            // loops over a copy of the listener list, so a handler that removes itself does not
            // make others get skipped.
            return @"(function() {
  var context = " + jsonContext + @";
  window.__BRATELIN_CONTEXT__ = context;

  if (!window.__bratelinBridge) {
    var listeners = [];
    var nativeWebView = window.chrome && window.chrome.webview;

    var bridge = {
      postMessage: function(message) {
        try {
          var payload = (typeof message === 'string') ? message : JSON.stringify(message);
          if (nativeWebView && nativeWebView.postMessage) {
            nativeWebView.postMessage(payload);
          }
        } catch (e) {
          console.error('Bridge postMessage failed', e);
        }
      },
      addEventListener: function(name, handler) {
        if (name === 'message' && typeof handler === 'function') {
          listeners.push(handler);
        }
      },
      removeEventListener: function(name, handler) {
        if (name !== 'message') {
          return;
        }
        listeners = listeners.filter(function(h) { return h !== handler; });
      },
      receive: function(message) {
        var data = (typeof message === 'string') ? JSON.parse(message) : message;
        var eventPayload = { data: data };
        listeners.slice().forEach(function(handler) {
          try {
            handler(eventPayload);
          } catch (err) {
            console.error('Bridge listener failed', err);
          }
        });
      }
    };

    window.__bratelinBridge = bridge;
    window.eto = bridge;
    window.chrome = window.chrome || {};
    window.chrome.webview = bridge;
  }
})();";
        }

        internal static string BuildMacBridgeInjectionScript(ClientContextData contextData)
        {
            var jsonContext = SerializeCamel(contextData);
            return @"(function() {
  var context = " + jsonContext + @";
  window.__BRATELIN_CONTEXT__ = context;

  if (!window.__bratelinBridge) {
    var listeners = [];

    var bridge = {
      postMessage: function(message) {
        try {
          var payload = (typeof message === 'string') ? message : JSON.stringify(message);
          var target = 'bratelin://message?data=' + encodeURIComponent(payload);
          window.location.href = target;
        } catch (e) {
          console.error('Bridge postMessage failed', e);
        }
      },
      addEventListener: function(name, handler) {
        if (name === 'message' && typeof handler === 'function') {
          listeners.push(handler);
        }
      },
      removeEventListener: function(name, handler) {
        if (name !== 'message') {
          return;
        }
        listeners = listeners.filter(function(h) { return h !== handler; });
      },
      receive: function(message) {
        var data = (typeof message === 'string') ? JSON.parse(message) : message;
        var eventPayload = { data: data };
        listeners.slice().forEach(function(handler) {
          try {
            handler(eventPayload);
          } catch (err) {
            console.error('Bridge listener failed', err);
          }
        });
      }
    };

    window.__bratelinBridge = bridge;
    window.eto = bridge;
    window.chrome = window.chrome || {};
    window.chrome.webview = bridge;
  }
})();";
        }

        internal static string BuildBridgeReceiveScript(object payload)
        {
            var json = SerializeCamel(payload);
            // The JSON is inlined as a JavaScript literal, so receive gets an object and skips
            // JSON.parse. The && guard makes the script a no-op until the bridge exists.
            return "window.__bratelinBridge && window.__bratelinBridge.receive(" + json + ");";
        }

        /// <summary>
        /// Returns null for blank, malformed or non-object input.
        /// </summary>
        internal static JObject? ParseIncomingBridgeMessage(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                var token = JToken.Parse(raw);
                if (token.Type == JTokenType.Object)
                {
                    return (JObject)token;
                }

                // Also accepts a double-encoded message: a JSON string whose content is itself a
                // JSON object. For example, "\"{\\\"type\\\":\\\"ping\\\"}\"" yields the object
                // with type ping.
                if (token.Type == JTokenType.String)
                {
                    var inner = token.Value<string>();
                    if (!string.IsNullOrWhiteSpace(inner))
                    {
                        var innerToken = JToken.Parse(inner);
                        if (innerToken.Type == JTokenType.Object)
                        {
                            return (JObject)innerToken;
                        }
                    }
                }
            }
            catch
            {
                // Ignore malformed payloads.
            }

            return null;
        }
    }
}
