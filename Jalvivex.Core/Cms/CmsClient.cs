/*
 * Fetches public CMS data over HTTP: a shortened news list, one article by id and the realm
 * status. Each call appends a fixed API path to the base URL and deserializes the raw bytes with
 * shared case-insensitive options. Each call turns network, JSON and timeout failures into an
 * empty or null result. The HttpClient either comes from the caller or is created here, and
 * Dispose releases it only when it was created here.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Core.Cms
{
    public sealed class CmsClient : IDisposable
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly HttpClient _http;
        private readonly bool _ownsHttp;

        public CmsClient(string publicUrl, HttpClient? http = null)
        {
            // A client created here gets an eight-second timeout; a client passed in keeps its own
            // settings.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            _ownsHttp = http is null;
            // Trailing slashes are trimmed so each appended path gets exactly one separator: a
            // base ending in "/" plus "/api/public/status" does not produce "//".
            PublicUrl = publicUrl.TrimEnd('/');
        }

        public string PublicUrl { get; }

        public string AccountUrl => $"{PublicUrl}/connexion.html";

        public string RegisterUrl => $"{PublicUrl}/connexion.html#inscription";

        /// <summary>
        /// Échec réseau ou réponse invalide : on rend une liste vide, jamais une exception.
        /// L'accueil du launcher ne doit pas tomber parce que le site a un coup de mou.
        /// </summary>
        public async Task<IReadOnlyList<NewsItem>> NewsAsync(
            int max = 3,
            CancellationToken cancellation = default)
        {
            try
            {
                byte[] body = await _http.GetByteArrayAsync($"{PublicUrl}/api/public/news", cancellation);
                List<NewsItem> all = JsonSerializer.Deserialize<List<NewsItem>>(body, Options)
                                     ?? new List<NewsItem>();

                // Take keeps at most max items in server order; a max of zero or less gives an
                // empty list.
                return all.Take(max).ToList();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is JsonException || ex is TaskCanceledException)
            {
                return Array.Empty<NewsItem>();
            }
        }

        public async Task<Article?> ArticleAsync(int id, CancellationToken cancellation = default)
        {
            try
            {
                byte[] body = await _http.GetByteArrayAsync($"{PublicUrl}/api/public/news/{id}", cancellation);

                // A body holding the JSON literal null deserializes to null, the same result as a
                // failed request.
                return JsonSerializer.Deserialize<Article>(body, Options);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is JsonException || ex is TaskCanceledException)
            {
                return null;
            }
        }

        public async Task<RealmStatus?> StatusAsync(CancellationToken cancellation = default)
        {
            try
            {
                byte[] body = await _http.GetByteArrayAsync($"{PublicUrl}/api/public/status", cancellation);

                return JsonSerializer.Deserialize<RealmStatus>(body, Options);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is JsonException || ex is TaskCanceledException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            if (_ownsHttp)
            {
                _http.Dispose();
            }
        }
    }
}
