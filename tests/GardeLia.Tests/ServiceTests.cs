/*
 * End-to-end tests that drive the web app through an in-process test server, using helpers that
 * post settings, send request strings to /Send, and read /status and /read as JSON. The factory is
 * static, so every test talks to one server and sees settings saved by earlier tests; that is why
 * most tests save their mode before asserting. Main-mode tests first launch a Python reader script
 * on a port path, and Dispose kills that process after the test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GardeLia.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GardeLia.Tests;

// Main mode needs the RRU9816 stand-in's port listed: run inside stubs/serial-port.sh ttyUSB9, as the README says.
public class ServiceTests : IDisposable
{
    /// <summary>
    /// StartReader deletes this path and then waits for it to reappear, which is how the test knows
    /// the Python script is up.
    /// </summary>
    const string Port = "/dev/ttyUSB9";
    const string TagA = "E2000017221101441890ABCD", TagB = "E2000017221101441890EF01";
    /// <summary>
    /// xUnit creates a new ServiceTests per test, but this static factory keeps one server across
    /// them, so state saved through /api/settings carries over between tests.
    /// </summary>
    static readonly WebApplicationFactory<Program> _factory = new();
    readonly HttpClient _client = _factory.CreateClient();
    Process _reader;

    /// <summary>
    /// Only tests that called StartReader have a process; in the others _reader is null and the
    /// null-conditional skips Kill.
    /// </summary>
    public void Dispose() => _reader?.Kill();

    void StartReader()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
        // Removing the path first stops the wait below from passing on a file left by an earlier
        // run.
        File.Delete(Port);
        _reader = Process.Start("python3", new[] { Path.Combine(root, "stubs", "rru9816.py"), Port, TagA, TagB });
        // Polls for up to 5000 ms, failing the test if the script never creates the port.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Port), 5000));
    }

    /// <summary>
    /// When only the mode is given, readerPort is sent as "COM3".
    /// </summary>
    async Task SaveSettings(int mode, string readerPort = "COM3") =>
        (await _client.PostAsJsonAsync("/api/settings", new { mode, readerPort })).EnsureSuccessStatusCode();

    async Task<string> Send(string request)
    {
        var response = await _client.PostAsJsonAsync("/Send", new { request });
        // GetString returns null when sendResult is JSON null, which ResendGivesTheLastAnswer
        // relies on.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sendResult").GetString();
    }

    async Task<bool> IsConnected() =>
        (await _client.GetFromJsonAsync<JsonElement>("/status")).GetProperty("isConnected").GetBoolean();

    /// <summary>
    /// Pairs keep the endpoint's order, so the tuple-array assertions below depend on TagA being
    /// listed before TagB.
    /// </summary>
    async Task<(string, bool)[]> ReadTags() =>
        (await _client.GetFromJsonAsync<JsonElement>("/read")).GetProperty("tags").EnumerateArray()
            .Select(t => (t.GetProperty("sn").GetString(), t.GetProperty("eas").GetBoolean())).ToArray();

    [Fact]
    public async Task PageIsServedAtRootAndAtUnknownPath()
    {
        foreach (var path in new[] { "/", "/no/such/page" })
        {
            var response = await _client.GetAsync(path);
            Assert.Equal("text/html; charset=utf-8", response.Content.Headers.ContentType?.ToString());
            Assert.Contains("/api/settings", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task DemoModeIsSavedConnectedAndReadsTags()
    {
        await SaveSettings(0);
        var settings = await _client.GetFromJsonAsync<JsonElement>("/api/settings");
        Assert.Equal(0, settings.GetProperty("mode").GetInt32());
        Assert.True(await IsConnected());
        Assert.InRange((await ReadTags()).Length, 1, 4);
    }

    [Fact]
    public async Task DemoModeAnswersCommands()
    {
        await SaveSettings(0);
        Assert.StartsWith("78", await Send("771"));
        Assert.StartsWith("80", await Send("791"));
        Assert.Equal("76Y", await Send("751"));
    }

    [Fact]
    public async Task ResendGivesTheLastAnswer()
    {
        await SaveSettings(0);
        var ids = await Send("771");
        Assert.Null(await Send("99"));
        // The unanswered "99" in between must not replace the stored answer that "97" returns.
        Assert.Equal(ids, await Send("97"));
    }

    [Fact]
    public async Task EmptyRequestGetsNoAnswer()
    {
        // Posts directly rather than through Send, because a 204 response has no body to parse.
        var response = await _client.PostAsJsonAsync("/Send", new { request = "" });
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public async Task SettingsSavedWithoutFileAreReadBack()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // With the file gone, saving must create it; the check below then requires exactly one
        // top-level key matching "Settings" case-insensitively, spelled with that exact casing.
        File.Delete(path);
        await SaveSettings(0);
        var settings = await _client.GetFromJsonAsync<JsonElement>("/api/settings");
        Assert.Equal(0, settings.GetProperty("mode").GetInt32());
        var sections = JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateObject()
            .Where(p => p.Name.Equals("Settings", StringComparison.OrdinalIgnoreCase));
        Assert.Equal("Settings", Assert.Single(sections).Name);
    }

    [Fact]
    public async Task MainModeReadsTagsAndClearsAlarms()
    {
        StartReader();
        await SaveSettings(1, Port);
        Assert.True(await IsConnected());
        Assert.Equal(new[] { (TagA, true), (TagB, true) }, await ReadTags());
        var ids = await Send("771");
        Assert.StartsWith("7802", ids);
        Assert.Contains($"SI01{TagA}|SS011", ids);
        Assert.Contains($"SI02{TagB}|SS021", ids);
        Assert.StartsWith("8202", await Send("810"));
        Assert.Equal(new[] { (TagA, false), (TagB, false) }, await ReadTags());
    }

    [Fact]
    public async Task MainModeClearsAlarmOfListedTag()
    {
        StartReader();
        await SaveSettings(1, Port);
        await Send("771");
        // Takes the last 16 of TagA's 24 characters; the reply must echo this id after "8201UI01".
        var id = TagA[^16..];
        Assert.Equal($"8201UI01{id}", await Send($"810UI01{id}"));
        Assert.Equal(new[] { (TagA, false), (TagB, true) }, await ReadTags());
    }

    [Fact]
    public async Task MainModeFollowsAChangedReaderPort()
    {
        StartReader();
        // A port the script did not create makes the check below fail; saving the real port
        // afterwards must make the same resolved service report connected.
        await SaveSettings(1, "/dev/ttyUSB8");
        using var scope = _factory.Services.CreateScope();
        var readerService = scope.ServiceProvider.GetRequiredService<IReaderService>();
        Assert.False(await readerService.CheckStatusAsync());
        await SaveSettings(1, Port);
        Assert.True(await readerService.CheckStatusAsync());
    }
}
