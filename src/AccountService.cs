/*
 * Wraps a JSON-over-HTTP account API (register, log in, log out) and keeps the signed-in user and
 * session token in memory. Each call posts a JSON body through one shared HttpClient.
 * ReadResponseAsync parses the reply, and turns a non-success status into AccountApiException with
 * the server's error.message when one is present. ReadUser then pulls payload.user from the parsed
 * document. LoginAsync stores the token as the client's Bearer header, LogoutAsync clears all of
 * it even when the server call fails, and RegisterAsync returns the new user without signing in.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MultiViewApp;

public sealed class AccountService
{
    /// <summary>
    /// One client instance is shared by every call, so its default Authorization header is the
    /// session credential carried on all later requests.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri("http://localhost/Dev/PeldeVel/api/")
    };

    public AccountUser? CurrentUser { get; private set; }

    public string? SessionToken { get; private set; }

    /// <summary>
    /// Both parts are required; a login payload whose sessionToken is JSON null leaves IsSignedIn
    /// false even though CurrentUser is set.
    /// </summary>
    public bool IsSignedIn => CurrentUser is not null && !string.IsNullOrWhiteSpace(SessionToken);

    public async Task<AccountUser> RegisterAsync(string displayName, string email, string password)
    {
        using var response = await _http.PostAsJsonAsync("register.php", new
        {
            displayName,
            email,
            password
        });

        using var document = await ReadResponseAsync(response);
        return ReadUser(document.RootElement);
    }

    public async Task<AccountUser> LoginAsync(string email, string password)
    {
        using var response = await _http.PostAsJsonAsync("login.php", new
        {
            email,
            password
        });

        using var document = await ReadResponseAsync(response);
        var payload = document.RootElement.GetProperty("payload");
        CurrentUser = ReadUser(document.RootElement);
        SessionToken = payload.GetProperty("sessionToken").GetString();
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken);
        return CurrentUser;
    }

    public async Task LogoutAsync()
    {
        if (IsSignedIn)
        {
            try
            {
                // The response is disposed unread and its status is not checked, so local state is
                // cleared whatever the server answers.
                using var _ = await _http.PostAsJsonAsync("logout.php", new { });
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Se elimina la sesión local aunque el servidor no esté disponible o no responda.
            }
        }

        CurrentUser = null;
        SessionToken = null;
        _http.DefaultRequestHeaders.Authorization = null;
    }

    private static async Task<JsonDocument> ReadResponseAsync(HttpResponseMessage response)
    {
        JsonDocument document;

        try
        {
            // Parsing comes before the status check so error responses can supply their message; a
            // body that is not JSON gives the generic invalid-response error even with a success
            // status.
            document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        }
        catch (JsonException)
        {
            throw new AccountApiException("El servidor devolvió una respuesta inválida.");
        }

        if (!response.IsSuccessStatusCode)
        {
            var message = document.RootElement.TryGetProperty("error", out var error) &&
                          error.TryGetProperty("message", out var errorMessage)
                ? errorMessage.GetString()
                : null;
            // The caller never receives the document on failure, so it is released here before
            // throwing.
            document.Dispose();
            throw new AccountApiException(message ?? "No fue posible completar la operación.");
        }

        return document;
    }

    private static AccountUser ReadUser(JsonElement root)
    {
        var user = root.GetProperty("payload").GetProperty("user");
        return new AccountUser(
            user.GetProperty("id").GetString() ?? string.Empty,
            user.GetProperty("email").GetString() ?? string.Empty,
            user.GetProperty("displayName").GetString() ?? string.Empty);
    }
}

public sealed record AccountUser(string Id, string Email, string DisplayName);

public sealed class AccountApiException(string message) : Exception(message);
