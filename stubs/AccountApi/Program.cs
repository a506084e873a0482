// Stand-in for the account API that AccountService calls (register.php, login.php and logout.php),
// not the real server: it keeps users and sessions in memory and forgets them when it stops. It
// answers each script by its file name, whatever folder the request names.
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:80");
var app = builder.Build();

var users = new ConcurrentDictionary<string, StoredUser>(StringComparer.OrdinalIgnoreCase);
var sessions = new ConcurrentDictionary<string, StoredUser>();

app.MapPost("/{**path}", async (string path, HttpContext context) =>
{
    switch (Path.GetFileName(path))
    {
        case "register.php":
        {
            var request = await context.Request.ReadFromJsonAsync<AccountRequest>();
            var displayName = request?.DisplayName?.Trim() ?? string.Empty;
            var email = request?.Email?.Trim() ?? string.Empty;
            var password = request?.Password ?? string.Empty;
            if (email.Length == 0 || displayName.Length < 3 || password.Length < 10)
            {
                return Error(400, "Escribe tu correo; el nombre debe tener al menos 3 caracteres y la contraseña al menos 10.");
            }

            var user = new StoredUser(Guid.NewGuid().ToString("N"), email, displayName, password);
            return users.TryAdd(email, user)
                ? Results.Json(new { payload = new { user = user.Public } })
                : Error(409, "Ya existe una cuenta con ese correo.");
        }
        case "login.php":
        {
            var request = await context.Request.ReadFromJsonAsync<AccountRequest>();
            if (!users.TryGetValue(request?.Email?.Trim() ?? string.Empty, out var user) ||
                user.Password != request?.Password)
            {
                return Error(401, "Correo o contraseña incorrectos.");
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            sessions[token] = user;
            return Results.Json(new { payload = new { user = user.Public, sessionToken = token } });
        }
        case "logout.php":
        {
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
            return sessions.TryRemove(token, out _)
                ? Results.Json(new { payload = new { } })
                : Error(401, "La sesión no es válida o ya terminó.");
        }
        default:
            return Error(404, "No existe ese recurso.");
    }
});

app.Run();

static IResult Error(int status, string message) =>
    Results.Json(new { error = new { message } }, statusCode: status);

record AccountRequest(string? DisplayName, string? Email, string? Password);

record StoredUser(string Id, string Email, string DisplayName, string Password)
{
    public object Public => new { id = Id, email = Email, displayName = DisplayName };
}
