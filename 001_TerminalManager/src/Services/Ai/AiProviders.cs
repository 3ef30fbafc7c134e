using System.Net.Http;
using System.Text.Json;
using Anthropic;
using Microsoft.Extensions.AI;
using OpenAI;

namespace TerminalManager.Services.Ai
{
    /// <summary>Provider chat client factory. The registry centralizes provider metadata so every caller
    /// shares one way of building a client. Anthropic uses its native SDK. OpenAI and the OpenAI-compatible
    /// gateways (OpenRouter/Groq/DeepSeek/Mistral/xAI/Together) use the OpenAI SDK through
    /// <see cref="IChatClient"/> with endpoint overrides. Google Gemini uses its official <c>Google.GenAI</c>
    /// adapter. The Custom provider takes a user-supplied Base URL, validated for scheme and host.
    /// Ollama / LM Studio / llama.cpp are local presets that target the default loopback endpoint with no key.</summary>
    public static class AiProviders
    {
        public const string Anthropic = "anthropic";
        public const string OpenAi = "openai";
        public const string Gemini = "gemini";
        public const string OpenRouter = "openrouter";
        public const string Groq = "groq";
        public const string DeepSeek = "deepseek";
        public const string Mistral = "mistral";
        public const string Xai = "xai";
        public const string Together = "together";
        public const string Ollama = "ollama";     // local — no API key
        public const string LmStudio = "lmstudio"; // local — no API key
        public const string LlamaCpp = "llamacpp"; // local — no API key
        public const string Custom = "custom";     // user BaseUrl — base URL mandatory, API key optional

        /// <summary>IDs in UI order: Anthropic, OpenAI, Gemini, then gateways, then local, then custom.</summary>
        public static readonly string[] Ordered =
            { Anthropic, OpenAi, Gemini, OpenRouter, Groq, DeepSeek, Mistral, Xai, Together, Ollama, LmStudio, LlamaCpp, Custom };

        /// <summary>Back-compat: original three providers only (those with fixed documented endpoints).</summary>
        public static readonly string[] All = { Anthropic, OpenAi, Gemini };

        // IDs come from persisted settings and hand-edited profiles. A typo'd id must not silently
        // resolve to a real provider when a request is made, so request paths refuse unknown ids.
        internal const string UnknownProviderText =
            "This AI key names an unknown provider. Edit the key and choose a provider.";
        /// <summary>Normalizes a provider id. Unknown ids fall back to Anthropic so stored entries can still
        /// be displayed; the request paths call RequireKnown first and refuse them.</summary>
        public static string Normalize(string? provider)
        {
            // Comparison is case- and whitespace-insensitive, which matches the ordinal registry
            // keyed by lower-case ids.
            string p = (provider ?? "").Trim().ToLowerInvariant();
            return Registry.ContainsKey(p) ? p : Anthropic;
        }

        /// <summary>
        /// A blank id counts as known because Normalize maps it to Anthropic. Only a non-blank id
        /// that is missing from the registry is refused.
        /// </summary>
        public static bool IsKnown(string? provider)
            => string.IsNullOrWhiteSpace(provider) || Registry.ContainsKey(provider.Trim().ToLowerInvariant());

        private static void RequireKnown(string? provider)
        {
            if (!IsKnown(provider))
                throw new InvalidOperationException(UnknownProviderText);
        }

        public static AiProviderInfo Info(string? provider) => Registry[Normalize(provider)];

        public static string DisplayName(string? provider) => Info(provider).DisplayName;

        public static string DefaultModel(string? provider) => Info(provider).DefaultModel;

        public static bool RequiresKey(string? provider) => Info(provider).RequiresKey;

        public static bool IsLocal(string? provider) => Info(provider).IsLocal;

        public static int ContextWindow(string? provider) => Info(provider).ContextWindow;

        /// <summary>DeepSeek's V4 transport is text-only through this adapter. Other providers use their
        /// own roles/capability handling elsewhere, so do not over-model them here.</summary>
        public static bool SupportsImageAttachments(string? provider)
            => Normalize(provider) != DeepSeek;

        /// <summary>DeepSeek usage counts cache hits separately from misses. Returns null for every
        /// other provider.</summary>
        public static decimal? EstimateDeepSeekCost(string? provider, string? model, UsageDetails usage)
        {
            if (Normalize(provider) != DeepSeek) return null;
            model = NormalizeModel(provider, model);
            // Cached input is billed at its own rate. Negative or missing counts become zero, so a
            // malformed usage report can never lower the total.
            long cached = Math.Max(0L, usage.CachedInputTokenCount ?? 0);
            // The uncached (miss) count is the total input minus cache hits, clamped at zero in
            // case a provider reports more cached tokens than input tokens.
            long miss = Math.Max(0L, (usage.InputTokenCount ?? 0) - cached);
            long output = Math.Max(0L, usage.OutputTokenCount ?? 0);
            // Only the exact pro id gets the pro rates. Every other model, including aliases
            // already coerced by NormalizeModel, is priced at the flash rates.
            bool pro = model.Equals("deepseek-v4-pro", StringComparison.OrdinalIgnoreCase);
            decimal inputRate = pro ? 0.003625m : 0.0028m;
            decimal missRate = pro ? 0.435m : 0.14m;
            decimal outputRate = pro ? 0.87m : 0.28m;
            // The rates are per million tokens. For example, with the non-pro rates, 1,000,000
            // cached, 500,000 miss and 200,000 output tokens give 0.0028 + 0.07 + 0.056 = 0.1288.
            return (cached * inputRate + miss * missRate + output * outputRate)
                   / 1_000_000m;
        }

        public static string NormalizeModel(string? provider, string? model)
        {
            provider = Normalize(provider);
            string selected = (model ?? "").Trim();
            // Providers whose default model is empty keep an empty selection here. The compatible
            // and xAI paths then reject it and ask the user to load models.
            if (string.IsNullOrWhiteSpace(selected)) selected = Info(provider).DefaultModel;
            // The legacy DeepSeek aliases are coerced to the V4 Flash model.
            if (provider == DeepSeek && (selected.Equals("deepseek-chat", StringComparison.OrdinalIgnoreCase) ||
                                         selected.Equals("deepseek-reasoner", StringComparison.OrdinalIgnoreCase)))
                return "deepseek-v4-flash";
            return selected;
        }

        /// <summary>Resolve the effective endpoint for a provider. Editable-endpoint providers use the
        /// user's override; fixed/local providers use their baked default.</summary>
        public static string? EffectiveBaseUrl(string? provider, string? customBaseUrl)
        {
            var info = Info(provider);
            if (info.BaseUrlEditable)
            {
                // A blank override yields null, so an editable-endpoint provider with no Base URL
                // fails in CreateCompatible rather than guessing an endpoint.
                return string.IsNullOrWhiteSpace(customBaseUrl)
                    ? null : ValidateCustomBaseUrl(customBaseUrl);
            }
            return info.BaseUrl;
        }

        /// <summary>Validate a user-supplied custom Base URL: must be an absolute http(s) URL with a host.
        /// Normalizes to a trailing-slash-free string. Throws InvalidOperationException otherwise.</summary>
        public static string ValidateCustomBaseUrl(string value)
        {
            // The trimmed value must parse as an absolute URI with a non-blank host. Relative
            // paths and host-less URIs are rejected before any scheme check.
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? u)
                || string.IsNullOrWhiteSpace(u.Host))
                throw new InvalidOperationException("Enter a valid absolute Base URL.");
            if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                // HTTP is acceptable ONLY for a localhost/loopback endpoint (self-hosted gateway on the
                // same machine). A LAN/remote host over plain HTTP would send the API key in cleartext.
                if (!string.Equals(u.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || !u.IsLoopback)
                    throw new InvalidOperationException(
                        "Custom AI endpoints must use HTTPS. HTTP is allowed only for localhost/loopback services.");
            }
            // Credentials in the URL would travel with every request and could surface wherever
            // the URL is shown, so they are refused regardless of scheme.
            if (!string.IsNullOrEmpty(u.UserInfo))
                throw new InvalidOperationException("Do not put credentials in the Base URL.");
            return u.AbsoluteUri.TrimEnd('/');
        }

        /// <summary>
        /// AsyncLocal lets a test swap the transport and idle timeout for its own async flow
        /// without touching the shared handler that other flows use.
        /// </summary>
        internal static readonly AsyncLocal<HttpMessageHandler?> TestTransport = new();
        internal static readonly AsyncLocal<TimeSpan?> TestIdleTimeout = new();

        /// <summary>
        /// One shared handler keeps a single connection pool. Each HttpClient below is built with
        /// disposeHandler false, so disposing a client never closes this handler.
        /// </summary>
        private static HttpMessageHandler Network { get; } = new SocketsHttpHandler
        {
            UseCookies = false,
            // Redirects could forward request headers to other hosts.
            AllowAutoRedirect = false,
            // Retiring pooled connections periodically picks up DNS changes.
            PooledConnectionLifetime = TimeSpan.FromMinutes(15),
        };

        private static HttpClient BoundedHttpClient()
        {
            // No outer HttpClient.Timeout here: it would also cover reading a long but progressing
            // response. AiBoundedHandler bounds each attempt instead.
            return new HttpClient(new AiBoundedHandler(TestTransport.Value ?? Network, TestIdleTimeout.Value), false)
                { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Each Anthropic client gets its own bounded HttpClient, which still runs over the shared
        /// handler.
        /// </summary>
        private static AnthropicClient NewAnthropicClient(string apiKey) => new()
        {
            ApiKey = apiKey,
            HttpClient = BoundedHttpClient(),
        };

        /// <summary>
        /// A null endpoint keeps the SDK's default OpenAI endpoint. Any other value sends every
        /// request to that base.
        /// </summary>
        private static OpenAIClientOptions OpenAiOptions(Uri? endpoint)
        {
            var o = new OpenAIClientOptions
            {
                Transport = new System.ClientModel.Primitives.HttpClientPipelineTransport(
                    BoundedHttpClient()),
            };
            if (endpoint != null) o.Endpoint = endpoint;
            return o;
        }

        /// <summary>Create the IChatClient for a provider. <paramref name="apiKey"/> may be empty for local
        /// providers (Ollama/LM Studio without auth) and is required otherwise (caller validates non-blank
        /// for key-requiring providers). <paramref name="model"/> falls back to the provider default when
        /// blank. <paramref name="baseUrl"/> overrides the endpoint for editable-endpoint providers.</summary>
        public static IChatClient Create(
            string provider, string apiKey, string model, string? baseUrl = null,
            string? deepSeekReasoningEffort = null, string? deepSeekUserIdSeed = null)
        {
            // Check before normalizing, because Normalize would quietly turn a typo'd id into
            // Anthropic and send the key to the wrong provider.
            RequireKnown(provider);
            provider = Normalize(provider);
            var info = Registry[provider];
            // The key is trimmed before the blank check, so a whitespace-only key counts as
            // missing.
            apiKey = (apiKey ?? "").Trim();
            if (info.RequiresKey && string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("API key is not set.");
            model = NormalizeModel(provider, model);

            switch (info.Kind)
            {
                case AiProviderKind.Anthropic:
                    // The output-token cap is passed explicitly on the Anthropic path only. The
                    // other paths leave it to their adapters.
                    return new AiFinishGuardClient(NewAnthropicClient(apiKey).AsIChatClient(
                        model, AnthropicMaxOutputTokens));
                case AiProviderKind.Gemini:
                    return new AiFinishGuardClient(CreateGemini(apiKey, model));
                case AiProviderKind.OpenAIResponses:
                    return new AiFinishGuardClient(CreateOpenAiResponses(apiKey, model));
                case AiProviderKind.DeepSeek:
                    // DeepSeek and the reasoning gateways receive the test transport directly
                    // instead of a bounded HttpClient built here.
                    return new DeepSeekChatClient(
                        apiKey, model, deepSeekReasoningEffort, deepSeekUserIdSeed,
                        TestTransport.Value);
                case AiProviderKind.OpenRouter:
                case AiProviderKind.Together:
                    return new ReasoningCompatibleChatClient(
                        provider, apiKey, model, TestTransport.Value);
                case AiProviderKind.XaiResponses:
                    return new AiFinishGuardClient(CreateXaiResponses(apiKey, model));
                // Every kind not listed above falls through to the compatible path, so a new kind
                // added without a case would be built as OpenAI-compatible.
                default: // OpenAICompatible (incl. Groq/Mistral/Ollama/LM Studio/llama.cpp/Custom)
                    return new AiFinishGuardClient(CreateCompatible(info, apiKey, model, baseUrl));
            }
        }

        /// <summary>Output-token cap requested from Anthropic.</summary>
        internal const int AnthropicMaxOutputTokens = 64000;

        /// <summary>Bounded model list: a huge gateway response must not produce an unbounded UI
        /// collection. Entries beyond this count are dropped.</summary>
        private const int MaxListedModels = 10000;

        /// <summary>OpenAI through its Responses API.</summary>
        private static Microsoft.Extensions.AI.IChatClient CreateOpenAiResponses(string apiKey, string model)
        {
            var client = new OpenAIClient(new System.ClientModel.ApiKeyCredential(apiKey), OpenAiOptions(null));
            return client.GetResponsesClient().AsIChatClient(model);
        }

        /// <summary>xAI through its OpenAI-compatible Responses endpoint.</summary>
        private static Microsoft.Extensions.AI.IChatClient CreateXaiResponses(string apiKey, string model)
        {
            // xAI's registry default model is empty, so a blank model reaching this point is
            // refused here instead of being sent to the API.
            if (string.IsNullOrWhiteSpace(model))
                throw new InvalidOperationException("Choose a model for this provider (use “Load models”).");
            var client = new OpenAIClient(
                new System.ClientModel.ApiKeyCredential(apiKey), OpenAiOptions(new Uri("https://api.x.ai/v1")));
            return client.GetResponsesClient().AsIChatClient(model);
        }

        /// <summary>Native Google.GenAI client, given the bounded HTTP client.</summary>
        private static Microsoft.Extensions.AI.IChatClient CreateGemini(string apiKey, string model)
        {
            var apiKeyCopy = apiKey;
            var options = new Google.GenAI.Types.ClientOptions
            {
                HttpClientFactory = BoundedHttpClient,
            };
            // The key is passed positionally, and the HttpClientFactory lets the SDK create its
            // clients through the bounded transport.
            return new Google.GenAI.Client(null, null, apiKeyCopy, null, null, null, null, options)
                .AsIChatClient(model);
        }

        private static Microsoft.Extensions.AI.IChatClient CreateCompatible(
            AiProviderInfo info, string apiKey, string model, string? baseUrl)
        {
            // Fixed and local providers return their baked URL. Custom returns the validated
            // override, or null when it is blank, which raises the error.
            string endpointText = EffectiveBaseUrl(info.Id, baseUrl)
                ?? throw new InvalidOperationException("This provider needs a Base URL.");
            if (string.IsNullOrWhiteSpace(model))
                throw new InvalidOperationException("Choose a model for this provider (use “Load models”).");
            var client = new OpenAIClient(
                new System.ClientModel.ApiKeyCredential(string.IsNullOrWhiteSpace(apiKey) ? "not-needed" : apiKey),
                OpenAiOptions(new Uri(endpointText)));
            return client.GetChatClient(model).AsIChatClient();
        }

        /// <summary>List available model IDs from the provider's official catalogue. Anthropic uses its SDK,
        /// Gemini its OpenAI-compatible surface, and every other provider (incl. Custom) the OpenAI-compatible
        /// /models endpoint against its Base URL. Results are bounded, control-character-filtered, and sorted.</summary>
        public static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> ListModelsAsync(
            string provider, string apiKey, System.Threading.CancellationToken ct, string? baseUrl = null)
        {
            RequireKnown(provider);
            provider = Normalize(provider);
            var info = Registry[provider];
            apiKey = (apiKey ?? "").Trim();
            if (info.RequiresKey && string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("API key is not set.");
            var ids = new System.Collections.Generic.List<string>();
            // DeepSeek's model list is fixed and returned without a network call, so the filtering
            // and sorting below are skipped.
            if (provider == DeepSeek)
                return new[] { "deepseek-v4-flash", "deepseek-v4-pro" };
            switch (info.Kind)
            {
                case AiProviderKind.Anthropic:
                    foreach (var m in (await NewAnthropicClient(apiKey).Models.List(null, ct)).Items) ids.Add(m.ID);
                    break;
                case AiProviderKind.Gemini:
                    ids.AddRange(await ListGeminiModelsAsync(apiKey, ct));
                    break;
                default:
                    string? endpoint = EffectiveBaseUrl(provider, baseUrl);
                    if (endpoint == null && info.BaseUrlEditable)
                        throw new InvalidOperationException("This provider needs a Base URL.");
                    var oa = new OpenAIClient(
                        new System.ClientModel.ApiKeyCredential(string.IsNullOrWhiteSpace(apiKey) ? "not-needed" : apiKey),
                        OpenAiOptions(endpoint == null ? null : new Uri(endpoint)));
                    var page = await oa.GetOpenAIModelClient().GetModelsAsync(ct);
                    foreach (var m in page.Value) ids.Add(m.Id);
                    break;
            }
            // Remove blank, overlong or control-character ids before sorting, so untrusted gateway
            // output cannot disrupt the UI list.
            ids.RemoveAll(id => string.IsNullOrWhiteSpace(id) || id.Length > 256
                                || System.Linq.Enumerable.Any(id, char.IsControl));
            // Sorting happens before the cap, so the models kept are the first 10,000 by
            // case-insensitive order and do not depend on response order.
            ids.Sort(StringComparer.OrdinalIgnoreCase);
            return ids.Count > MaxListedModels ? ids.GetRange(0, MaxListedModels) : ids;
        }

        /// <summary>Gemini's catalogue via its OpenAI-compatible surface (v1beta/openai/).</summary>
        private static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> ListGeminiModelsAsync(
            string apiKey, System.Threading.CancellationToken ct)
        {
            // Gemini models are listed through its OpenAI-compatible surface, even though chat
            // uses the native client.
            var gemini = new OpenAIClient(
                new System.ClientModel.ApiKeyCredential(apiKey),
                OpenAiOptions(new Uri("https://generativelanguage.googleapis.com/v1beta/openai/")));
            var page = await gemini.GetOpenAIModelClient().GetModelsAsync(ct);
            return page.Value.Select(m => m.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        }

        /// <summary>The registry: id, display name, kind, key required, base URL, editable base URL,
        /// local, default model and context window. Fixed providers use their documented endpoints;
        /// local presets use the default loopback endpoints.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, AiProviderInfo> Registry = new(StringComparer.Ordinal)
        {
            [Anthropic] = new(Anthropic, "Anthropic (Claude)", AiProviderKind.Anthropic, true, null, false, false,
                "claude-opus-5", 32_000),
            [OpenAi] = new(OpenAi, "OpenAI", AiProviderKind.OpenAIResponses, true, null, false, false,
                "gpt-5.4-mini", 32_000),
            [Gemini] = new(Gemini, "Google Gemini", AiProviderKind.Gemini, true, null, false, false,
                "gemini-3.6-flash", 32_000),
            [OpenRouter] = new(OpenRouter, "OpenRouter", AiProviderKind.OpenRouter, true,
                "https://openrouter.ai/api/v1", false, false, "", 32_000),
            [Groq] = new(Groq, "Groq", AiProviderKind.OpenAICompatible, true,
                "https://api.groq.com/openai/v1", false, false, "", 32_000),
            // DeepSeek's V4 API; V4 Flash is the default model.
            [DeepSeek] = new(DeepSeek, "DeepSeek", AiProviderKind.DeepSeek, true,
                "https://api.deepseek.com", false, false, "deepseek-v4-flash", 1_000_000),
            [Mistral] = new(Mistral, "Mistral", AiProviderKind.OpenAICompatible, true,
                "https://api.mistral.ai/v1", false, false, "mistral-large-latest", 32_000),
            [Xai] = new(Xai, "xAI (Grok)", AiProviderKind.XaiResponses, true,
                "https://api.x.ai/v1", false, false, "", 32_000),
            [Together] = new(Together, "Together", AiProviderKind.Together, true,
                "https://api.together.xyz/v1", false, false, "", 32_000),
            [Ollama] = new(Ollama, "Ollama (local)", AiProviderKind.OpenAICompatible, false,
                "http://localhost:11434/v1", false, true, "", 32_000),
            [LmStudio] = new(LmStudio, "LM Studio (local)", AiProviderKind.OpenAICompatible, false,
                "http://localhost:1234/v1", false, true, "", 32_000),
            [LlamaCpp] = new(LlamaCpp, "llama.cpp (local)", AiProviderKind.OpenAICompatible, false,
                "http://localhost:8080/v1", false, true, "", 32_000),
            [Custom] = new(Custom, "Custom (OpenAI-compatible)", AiProviderKind.OpenAICompatible, false,
                null, true, false, "", 32_000),
        };
    }
}
