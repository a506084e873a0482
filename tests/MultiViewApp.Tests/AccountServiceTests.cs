using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MultiViewApp.Tests;

/// <summary>Starts the stand-in account server on localhost port 80, the address AccountService names.</summary>
public sealed class AccountServer : WebApplicationFactory<Program>, IStartupFilter
{
    /// <summary>While set, the server takes each request and never answers it.</summary>
    public bool Silent { get; set; }

    /// <summary>
    /// UseKestrel(80) hosts on a real socket instead of the in-memory test server, so
    /// AccountService's own HttpClient can reach it, and StartServer starts it now.
    /// </summary>
    public AccountServer()
    {
        UseKestrel(80);
        StartServer();
    }

    /// <summary>
    /// Registering this instance as an IStartupFilter makes its Configure wrap the app's pipeline,
    /// so the Silent check runs before any endpoint.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(this));

    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
    {
        app.Use(async (context, answer) =>
        {
            if (Silent)
            {
                // The delay ends only when the client aborts, for example on its timeout; it then
                // throws, so answer() is never reached and no response is written.
                await Task.Delay(Timeout.Infinite, context.RequestAborted);
            }

            await answer();
        });
        next(app);
    };
}

public class AccountServiceTests(AccountServer server) : IClassFixture<AccountServer>
{
    private const string Password = "contraseña-segura";

    /// <summary>
    /// Each test needs an unused address, because the shared server keeps earlier users and refuses
    /// a second registration of the same email with 409.
    /// </summary>
    private static string NewEmail() => $"{Guid.NewGuid():N}@example.com";

    [Fact]
    public async Task RegisterLeavesSignedOutThenLoginSignsIn()
    {
        var accounts = new AccountService();
        var email = NewEmail();

        var registered = await accounts.RegisterAsync("María", email, Password);

        Assert.Equal(email, registered.Email);
        Assert.Equal("María", registered.DisplayName);
        Assert.False(string.IsNullOrEmpty(registered.Id));
        Assert.False(accounts.IsSignedIn);
        Assert.Null(accounts.CurrentUser);

        var user = await accounts.LoginAsync(email, Password);

        Assert.Equal(registered, user);
        Assert.Equal(registered, accounts.CurrentUser);
        Assert.False(string.IsNullOrWhiteSpace(accounts.SessionToken));
        Assert.True(accounts.IsSignedIn);
    }

    [Fact]
    public async Task ServerRefusalsCarryItsMessageAndLeaveSignedOut()
    {
        var accounts = new AccountService();
        var email = NewEmail();
        await accounts.RegisterAsync("María", email, Password);

        var wrongPassword = await Assert.ThrowsAsync<AccountApiException>(
            () => accounts.LoginAsync(email, "otra-contraseña"));
        var taken = await Assert.ThrowsAsync<AccountApiException>(
            () => accounts.RegisterAsync("Otra María", email, Password));

        Assert.Equal("Correo o contraseña incorrectos.", wrongPassword.Message);
        Assert.Equal("Ya existe una cuenta con ese correo.", taken.Message);
        Assert.False(accounts.IsSignedIn);
        Assert.Null(accounts.CurrentUser);
    }

    [Fact]
    public async Task LogoutClearsTheSessionHereAndOnTheServer()
    {
        var accounts = new AccountService();
        var email = NewEmail();
        await accounts.RegisterAsync("María", email, Password);
        await accounts.LoginAsync(email, Password);
        var token = accounts.SessionToken;

        await accounts.LogoutAsync();

        Assert.False(accounts.IsSignedIn);
        Assert.Null(accounts.CurrentUser);
        Assert.Null(accounts.SessionToken);

        // The default HTTP port makes this the same server; replaying the old token gets 401 only
        // if the server dropped that session.
        using var http = new HttpClient { BaseAddress = new Uri("http://localhost/") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.PostAsync("logout.php", JsonContent.Create(new { }));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task LogoutClearsTheSessionWhenTheServerDoesNotAnswer()
    {
        var accounts = new AccountService();
        // A shorter wait than HttpClient's default 100 seconds; it must be set before any request.
        var http = (HttpClient)typeof(AccountService)
            .GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(accounts)!;
        http.Timeout = TimeSpan.FromSeconds(5);
        var email = NewEmail();
        await accounts.RegisterAsync("María", email, Password);
        await accounts.LoginAsync(email, Password);

        // While Silent is set, the logout request hangs until the 5-second timeout; finally resets
        // it even if LogoutAsync throws, so later tests on the shared server get answers.
        server.Silent = true;
        try
        {
            await accounts.LogoutAsync();
        }
        finally
        {
            server.Silent = false;
        }

        // Signed-out state is expected here even though the server never confirmed the logout.
        Assert.False(accounts.IsSignedIn);
        Assert.Null(accounts.SessionToken);
    }
}
