/*
 * Wraps the iPaaS REST API: it posts readers, access events, security events and heartbeats,
 * deletes readers, and reads the server status and the agent configuration. Settings are read once
 * in the constructor. The Flurl client is built lazily by SetupFlurlClient on the first call of
 * any method, and every later call reuses that client with its handler, proxy and base address.
 * The sending methods serialize the body once, run the request through the shared Flurl policy and
 * report the HTTP success flag. The two read methods catch Flurl errors and return null instead.
 */
using log4net;
using Zenlerel.Alrorix.Common.Models.IPaas;
using System;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Flurl.Http;
using Flurl.Http.Content;
using Newtonsoft.Json;
using Polly;
using System.Net.Http;
using System.Linq;
using ZenlerelLib;
using ZenlerelLib.PacsCmn;
using Polly.Retry;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Constants;
using Zenlerel.Policies;

namespace Zenlerel.Alrorix.Common.Models.Api
{
    /// <summary>
    /// Ipaas Client Handler implementation of IpaasRestApiClient for API calls to ipaas api urls.
    /// </summary>
    public class IpaasRestApiClient
    {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly AsyncRetryPolicy<HttpResponseMessage> _retryPolicy;
        /// <summary>
        /// Null until the first API call; every public method checks it and calls SetupFlurlClient,
        /// so no separate initialization step is needed.
        /// </summary>
        private FlurlClient _client;
        private readonly bool _forceValidation;
        private readonly string _baseUrl;
        private readonly bool _allowNonSecureConnections;
        private readonly string _apiKey;
        private IConfigHandler<RootConfig> _configHandler;
        /// <summary>
        /// The RootConfig returned by Get(false) in the constructor. CreateHttpClientHandler reads
        /// the proxy settings from it later, while the key, the URL and the two flags are copied
        /// into fields at construction.
        /// </summary>
        private RootConfig _config;

        /// <summary>
        /// Current instantiation accepts the given API key and URL from configuration.
        /// </summary>
        public IpaasRestApiClient(IConfigHandler<RootConfig> configHandler)
        {
            _configHandler = configHandler;
            _config = _configHandler.Get(false);
            _apiKey = _config.SydetixConfiguration.ApiKey;
            _baseUrl = _config.SydetixConfiguration.BaseUrl;
            _allowNonSecureConnections = _config.SydetixConfiguration.AllowNonSecureConnections;
            _forceValidation = _config.SydetixConfiguration.ForceValidation;
        }

        /// <summary>
        /// Exercises the API end to end: it fetches the agent configuration, logs its fields, then
        /// posts a RUNNING heartbeat carrying a test error. Under a service host UserInteractive is
        /// false, so there it runs only with ForceValidation set. Every exception, including the
        /// one thrown when no configuration comes back, is caught and logged at Info level, so a
        /// failed validation never stops the caller and Program goes on starting the service.
        /// </summary>
        public async Task SelfValidation()
        {
            // Only allowed in console mode.
            if (!Environment.UserInteractive && !_forceValidation)
            {
                return;
            }

            try
            {
                Console.WriteLine("\n\n*** STARTING IPAAS VALIDATION ***\n");


                Console.WriteLine("\n- Validating config... ");
                // GetConfig returns null on a non-200 reply or on a Flurl error, which leads to
                // the exception in the else branch.
                var config = await this.GetConfig();
                Console.WriteLine($"-- Config: {config}");

                if (config != null)
                {
                    _log.Info($"-- badge_id_field_name: {config.badge_id_field_name}");
                    _log.Info($"-- config_request_frequency: {config.config_request_frequency}");
                    _log.Info($"-- enabled: {config.enabled}");
                    _log.Info($"-- excludeEvents: {string.Join(",", config.excludeEvents)}");
                    _log.Info($"-- filterEvents: {string.Join(",", config.filterEvents)}");
                    _log.Info($"-- heart_beat_frequency: {config.heart_beat_frequency}");
                    _log.Info($"-- submit_frequency: {config.submit_frequency}");

                    _log.Info("- Validating status... ");
                    _log.Info("-- Trying to send status... ");
                    var status = new AgentStatus("RUNNING", true);
                    status.AddError(new AgentError("Test", "Test", "Not an error. Running validation"));
                    // This is a real post to HeartbeatUri, so the server receives the test error
                    // as part of an actual status.
                    await this.SendHeartbeat(status);
                    _log.Info("-- Status OK");

                    _log.Info("\n*** IPAAS VALIDATION DONE ***\n\n");
                }
                else
                {
                    throw new Exception("Failed to complete validation. Check URL and API key or internet access!");
                }
            }
            catch (Exception ex)
            {
                _log.Info("Validation Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends CardReader creation to ipaas/v1/ingestion/safety/readers
        /// </summary>
        /// <param name="message"></param>
        /// <returns>bool for status code response</returns>
        public async Task<bool> SendReaders(ReaderMessage message)
        {
            // Builds the shared client on first use.
            if (_client == null)
                await SetupFlurlClient();

            // Plain string concatenation: any separator between BaseUrl and the path has to come
            // from one of the two values.
            var url = _baseUrl + SydetixConstants.ReadersUri;

            // Serialized once, outside the retried delegate, so every attempt posts the same JSON
            // text.
            string requestBody = JsonConvert.SerializeObject(message);

            // The policy calls this again on every retry, so each attempt sends a new request.
            Func<Task<IFlurlResponse>> req = () => _client.Request(url)
                        .WithHeader("Authentication", _apiKey)
                        .WithHeader("Content-Type", "application/json")
                        .PostStringAsync(requestBody, completionOption: HttpCompletionOption.ResponseContentRead);
            _log.Debug($"Sending post request to [{url}]:\n{requestBody}");

            // Exceptions from the request or the policy are not caught here and reach the caller;
            // a response that does come back gives true only for a 2xx status.
            var response = await PolicyManager.GetDefaultAsyncFlurlPolicy(null).ExecuteAsync(req);
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sends Security Event to close to ipaas/v1/ingestion/itsm/close
        /// </summary>
        /// <param name="message"></param>
        /// <returns>bool for status code response</returns>
        public async Task<bool> SendCloseSecurityEvent(ItsmMessage message)
        {
            // Same flow as SendReaders, posting the ItsmMessage to CloseItsmUri.
            if (_client == null)
                await SetupFlurlClient();

            var url = _baseUrl + SydetixConstants.CloseItsmUri;

            string requestBody = JsonConvert.SerializeObject(message);

            Func<Task<IFlurlResponse>> req = () => _client.Request(url)
                        .WithHeader("Authentication", _apiKey)
                        .WithHeader("Content-Type", "application/json")
                        .PostStringAsync(requestBody, completionOption: HttpCompletionOption.ResponseContentRead);
            _log.Debug($"Sending post request to [{url}]:\n{requestBody}");

            var response = await PolicyManager.GetDefaultAsyncFlurlPolicy(null).ExecuteAsync(req);
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sends Security Event to ipaas/v1/ingestion/itsm
        /// </summary>
        /// <param name="message"></param>
        /// <returns>bool for status code response</returns>
        public async Task<bool> SendSecurityEvent(ItsmMessage message)
        {
            if (_client == null)
                await SetupFlurlClient();

            var url = _baseUrl + SydetixConstants.ItsmEventsUri;

            // The hardware event inside goes out with AdditionalDetails as a JSON object; its
            // Details string is marked JsonIgnore, so the same data is not sent twice.
            string requestBody = JsonConvert.SerializeObject(message);

            Func<Task<IFlurlResponse>> req = () => _client.Request(url)
                        .WithHeader("Authentication", _apiKey)
                        .WithHeader("Content-Type", "application/json")
                        .PostStringAsync(requestBody, completionOption: HttpCompletionOption.ResponseContentRead);
            _log.Debug($"Sending post request to [{url}]:\n{requestBody}");

            var response = await PolicyManager.GetDefaultAsyncFlurlPolicy(null).ExecuteAsync(req);
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sends access events to ipaas/v1/ingestion/safety
        /// </summary>
        /// <param name="message"></param>
        /// <returns>bool for status code response</returns>
        public async Task<bool> SendAccessEvents(SafetyMessage message)
        {
            // Same flow as SendReaders. The whole SafetyMessage.events batch goes in one post, so
            // a failure or a retry covers every event in it.
            if (_client == null)
                await SetupFlurlClient();

            var url = _baseUrl + SydetixConstants.AccessEventsUri;

            string requestBody = JsonConvert.SerializeObject(message);

            Func<Task<IFlurlResponse>> req = () => _client.Request(url)
                        .WithHeader("Authentication", _apiKey)
                        .WithHeader("Content-Type", "application/json")
                        .PostStringAsync(requestBody, completionOption: HttpCompletionOption.ResponseContentRead);
            _log.Debug($"Sending post request to [{url}]:\n{requestBody}");

            var response = await PolicyManager.GetDefaultAsyncFlurlPolicy(null).ExecuteAsync(req);
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// Delete readers API endpoint
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public async Task<bool> DeleteReaders(ReaderMessage message)
        {
            // Sends the reader batch as the body of an HTTP DELETE through SendAsync; the rest
            // follows the same flow as SendReaders.
            if (_client == null)
                await SetupFlurlClient();

            var url = _baseUrl + SydetixConstants.DeleteReadersUri;

            string requestBody = JsonConvert.SerializeObject(message);
            // A sent content is disposed, so each attempt takes a new one.
            Func<HttpContent> content = () => new CapturedJsonContent(requestBody);

            Func<Task<IFlurlResponse>> req = () => _client.Request(url)
                        .WithHeader("Authentication", _apiKey)
                        .WithHeader("Content-Type", "application/json")
                        .SendAsync(HttpMethod.Delete, content(), default, HttpCompletionOption.ResponseContentRead);
            _log.Debug($"Sending delete request to [{url}]:\n{requestBody}");

            var response = await PolicyManager.GetDefaultAsyncFlurlPolicy(null).ExecuteAsync(req);
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// Send a status request.
        /// </summary>
        public async Task<bool> SendHeartbeat(AgentStatus status)
        {
            // Posts the AgentStatus to HeartbeatUri, the same path that GetIpaasStatus reads with
            // GET.
            if (_client == null)
                await SetupFlurlClient();

            var url = _baseUrl + SydetixConstants.HeartbeatUri;

            // A status built as new AgentStatus("RUNNING", true) with one error becomes
            // {"status":"RUNNING","targetConnectionIsHealthy":true,"errors":[{"type":...,"name":...,"message":...}]}.
            string requestBody = JsonConvert.SerializeObject(status);

            Func<Task<IFlurlResponse>> req = () => _client.Request(url)
                        .WithHeader("Authentication", _apiKey)
                        .WithHeader("Content-Type", "application/json")
                        .PostStringAsync(requestBody, completionOption: HttpCompletionOption.ResponseContentRead);
            _log.Debug($"Sending post request to [{url}]:\n{requestBody}");

            var response = await PolicyManager.GetDefaultAsyncFlurlPolicy(null).ExecuteAsync(req);
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// Receive iPaaS status
        /// </summary>
        public async Task<ServerStatus> GetIpaasStatus()
        {
            // Only FlurlHttpException is caught and turned into null; any other exception
            // propagates. By default Flurl throws that exception for a non-success status, so an
            // error reply also gives null.
            try
            {
                if (_client == null)
                    await SetupFlurlClient();

                string url = _baseUrl + SydetixConstants.HeartbeatUri;
                return await _client.Request(url)
                    .WithHeader("Authentication", _apiKey)
                    .GetJsonAsync<ServerStatus>();
            }
            catch (FlurlHttpException ex)
            {
                _log.Error($"Error returned from {ex.Call.Request.Url}");
                return null;
            }
        }

        /// <summary>
        /// Receive remote configuration.
        /// </summary>
        public async Task<AgentConfig> GetConfig(CancellationToken cancellationToken = default)
        {
            try
            {
                if (_client == null)
                    await SetupFlurlClient();

                // ConfigUri is passed without the _baseUrl prefix that the other methods add, so a
                // relative ConfigUri is resolved against the base address given in
                // SetupFlurlClient.
                var response = await _client.Request(SydetixConstants.ConfigUri)
                    .WithHeader("Authentication", _apiKey)
                    .WithHeader("Content-Type", "application/json")
                    .GetAsync(cancellationToken);

                // Any status other than 200 returns null, including other 2xx codes such as 204.
                // When Flurl throws instead, the catch below also returns null.
                if (response.StatusCode != 200)
                {
                    _log.Error($"Get Config: {response.StatusCode}");
                    _log.Error($"Get Config: {response.ResponseMessage?.ReasonPhrase}");
                    return null;
                }

                return await response.GetJsonAsync<AgentConfig>();
            }
            catch (FlurlHttpException ex)
            {
                // Call and its response can be missing, for example on a timeout or a refused
                // connection, hence the null-conditional reads; code and reason are then logged
                // empty.
                System.Net.HttpStatusCode? code = ex.Call?.HttpResponseMessage?.StatusCode;
                string desc = ex.Call?.HttpResponseMessage?.ReasonPhrase;
                _log.Error($"Get Config Exception: {code}");
                _log.Error($"Get Config Exception: {desc}");
                _log.Error(ex);
                return null;
            }
        }

        ///<summary>Sets up the Http client.
        /// 
        /// If explicitly allows Non SSL communication, turns off the SSL verification for 
        /// certificates that are signed.</summary>
        private async Task SetupFlurlClient()
        {
            // Allow multiple concurrent connections from this host.
            ConfigureConnectionSettings();

            // The handler is fully set up before HttpClient is created, because HttpClientHandler
            // settings cannot change once it has sent a request and this client is kept for the
            // life of the instance.
            HttpClientHandler handler = CreateHttpClientHandler();
            _client = new FlurlClient(new HttpClient(handler)
            {
                BaseAddress = new Uri(_baseUrl)
            });
        }

        /// <summary>
        /// Sets process-wide ServicePointManager values, so they reach every connection in the
        /// process that goes through ServicePointManager, not only this client. The callback added
        /// here accepts any certificate once AllowNonSecureConnections is true.
        /// </summary>
        private void ConfigureConnectionSettings()
        {
            ServicePointManager.DefaultConnectionLimit = 50;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // If we have been authorized to allow non-secure connections.
            if (_allowNonSecureConnections)
            {
                _log.Warn("Running in mode that allows unsigned SSL certificates.");
                ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => true;
            }
        }

        /// <summary>
        /// Returns a plain handler when ProxyUrl is blank. Otherwise every request is routed
        /// through a WebProxy whose credentials are the proxy username, the password after
        /// StringCipher.TryToDecrypt, and the domain.
        /// </summary>
        private HttpClientHandler CreateHttpClientHandler()
        {
            HttpClientHandler handler = new HttpClientHandler();

            if (_allowNonSecureConnections)
            {
                // Returns true whatever the certificate and policy errors, so this client accepts
                // every server certificate.
                handler.ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) => true;
            }

            var proxyUrl = _config.SydetixConfiguration.ProxyUrl;
            if (string.IsNullOrWhiteSpace(proxyUrl))
            {
                return handler;
            }

            _log.Info("Enabling proxy");
            var proxyConfiguration = new WebProxy(proxyUrl)
            {
                Credentials = new NetworkCredential(
                    _config.SydetixConfiguration.ProxyUsername,
                    StringCipher.TryToDecrypt(_config.SydetixConfiguration.ProxyPassword),
                    _config.SydetixConfiguration.ProxyDomain)
            };
            handler.Proxy = proxyConfiguration;

            return handler;
        }
    }
}
