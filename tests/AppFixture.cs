/*
 * Hosts the program in memory for the tests, each instance on its own temporary SQLite file, and
 * adds helpers to post JSON, assert failures and read tables directly. A test creates an App in a
 * using block, sends requests through clients from CreateClient, and checks rows through Rep,
 * which resolves repositories from the host's services. Settings must be filled before the first
 * client or Services call, because ConfigureWebHost copies them only when the host is built.
 */
using System.Net.Http.Json;
using Admin.NET.Core;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

// The program keeps one root provider per process (App.RootServices), so each test's program runs alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanvirex.Tests;

/// <summary>The program on a fresh temporary SQLite file.</summary>
public class App : WebApplicationFactory<Program>
{
    /// <summary>
    /// A fresh Guid per instance gives each test its own database file, so rows do not carry over
    /// between tests.
    /// </summary>
    private readonly string _dbFile = Path.Combine(Path.GetTempPath(), $"lanvirex-{Guid.NewGuid():N}.db");

    public Dictionary<string, string> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Db:ConnectionString", $"DataSource={_dbFile}");
        // Uploads go to one folder under the temp path that all instances share.
        builder.UseSetting("Upload:Path", Path.Combine(Path.GetTempPath(), "lanvirex-files"));
        // These are applied last, so a Settings entry with the same key replaces either value
        // above.
        foreach (var (key, value) in Settings) builder.UseSetting(key, value);
    }

    public SqlSugarRepository<T> Rep<T>() where T : class, new() => Services.GetRequiredService<SqlSugarRepository<T>>();

    /// <summary>A client signed in through the header stand-in.</summary>
    public HttpClient CreateClient(string userId, string? accountType = null)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-User-Id", userId);
        if (accountType != null) client.DefaultRequestHeaders.Add("X-Account-Type", accountType);
        return client;
    }

    public async Task<T> PostAsync<T>(string url, object body)
    {
        var response = await CreateClient().PostAsJsonAsync(url, body);
        // The failure message is the response body, so a rejected call shows the service's error
        // in the test output.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        // A string target takes the raw body instead of parsing JSON, so it also serves actions
        // whose body is not a JSON string.
        return typeof(T) == typeof(string) ? (T)(object)await response.Content.ReadAsStringAsync() : await response.Content.ReadFromJsonAsync<T>();
    }

    public async Task<string> FailAsync(HttpResponseMessage response)
    {
        // Friendly and argument errors arrive as 400 with plain text, so the returned body can be
        // compared with the expected message.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }
}
