/*
 * Hosts the application in memory for the test classes, each class fixture getting its own
 * temporary SQLite file and its own log capture. Tests talk to it through HttpClient instances
 * that carry user and app headers. They build request bodies with the static JSON builders and
 * unwrap responses with Send or Fails. Background processing is observed by polling: WaitForAsync
 * retries a condition, and WaitForLogAsync looks for text in the log lines CollectingLogger
 * appends as formatted messages. Dispose releases pooled SQLite connections before deleting the
 * database file.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalrinix.StandardWork.Exec.Tests;

public class ExecHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Fixed ids shared by the builders and the assertions. Item and DeviceOf use the last
    /// character of an item or device id in the generated name.
    /// </summary>
    public const string Worker = "3a1b0000-0000-0000-0000-000000000001";
    public const string Auditor = "3a1b0000-0000-0000-0000-000000000002";
    public const string WorkId = "3a1c0000-0000-0000-0000-000000000001";
    public const string Pump = "3a1d0000-0000-0000-0000-000000000001";
    public const string Fan = "3a1d0000-0000-0000-0000-000000000002";
    public const string Box = "3a1d0000-0000-0000-0000-000000000003";
    public const string Pressure = "3a1c4000-0000-0000-0000-000000000001";
    public const string Noise = "3a1c4000-0000-0000-0000-000000000002";
    public const string Flow = "3a1c4000-0000-0000-0000-000000000003";
    public const string Vibration = "3a1c4000-0000-0000-0000-000000000004";
    public const string DoorLock = "3a1c4000-0000-0000-0000-000000000007";

    /// <summary>
    /// Date-only string used both in request bodies and as range bounds in history and record
    /// queries.
    /// </summary>
    public static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// A unique file per host instance, so separate test classes do not share data.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"exec-test-{Guid.NewGuid():N}.db");
    /// <summary>
    /// Holds every formatted message at Information level or above, from any logger category, in
    /// arrival order. It is a concurrent queue because background jobs log from threads other than
    /// the test's.
    /// </summary>
    public ConcurrentQueue<string> Logs { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Points the Default connection string at this host's database file.
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_db}");
        builder.ConfigureLogging(logging => logging.AddProvider(new CollectingLoggerProvider(Logs)));
    }

    /// <summary>
    /// Each call creates a new client. X-User-Id defaults to Worker, the user that results posted
    /// through SubmitAsync are listed under.
    /// </summary>
    public HttpClient As(string userId = Worker)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-User-Id", userId);
        client.DefaultRequestHeaders.Add("X-App-Id", "tablet-7");
        return client;
    }

    /// <summary>
    /// Resolves from the root provider, so scoped services need their own scope, as the device
    /// provider test creates.
    /// </summary>
    public T Get<T>() => Services.GetRequiredService<T>();

    public async Task WaitForAsync(Func<Task<bool>> condition, int seconds = 10)
    {
        // Checks the condition every 100 ms until the deadline. The delay is the loop's increment
        // step, so the first check runs at once.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(100))
        {
            if (await condition())
            {
                return;
            }
        }

        // Reached only if the condition never held within the given seconds.
        Assert.Fail("The background work did not finish in time.");
    }

    public Task WaitForLogAsync(string text, int seconds = 10) => WaitForAsync(() => Task.FromResult(Logs.Any(x => x.Contains(text))), seconds);

    /// <summary>
    /// Builds one inspect item result for WorkId, inspected at 08:10 today; level becomes the
    /// importanceLevel string.
    /// </summary>
    public static JsonObject Item(string deviceId, string itemId, string identity, string result, string level) => new()
    {
        ["workId"] = WorkId, ["deviceId"] = deviceId, ["workResultIdentity"] = identity, ["inspectItemId"] = itemId,
        ["inspectItemName"] = "item " + itemId[^1], ["inspectTime"] = Today + "T08:10:00", ["result"] = result, ["importanceLevel"] = level
    };

    /// <summary>
    /// Builds a device result for WorkId, completed at 08:30 today, holding the given items.
    /// </summary>
    public static JsonObject DeviceOf(string deviceId, string identity, params JsonObject[] items) => new()
    {
        ["workId"] = WorkId, ["deviceId"] = deviceId, ["deviceName"] = "device " + deviceId[^1], ["workResultIdentity"] = identity,
        ["completedTime"] = Today + "T08:30:00", ["inspectItemResults"] = new JsonArray(items.Select(x => (JsonNode)x).ToArray())
    };

    /// <summary>
    /// Default submission: Pump with Pressure (0.9, level 1) and Noise (quiet, level 0), and Fan
    /// with Vibration (2.1, level 0), forwarded to Auditor.
    /// </summary>
    public static JsonObject Submission(string identity, int status = 1) => new()
    {
        ["workId"] = WorkId, ["identifier"] = identity, ["startTime"] = Today + "T08:00:00", ["endTime"] = Today + "T09:30:00",
        ["workExecStatus"] = status, ["remark"] = "pump room fine", ["remarkImages"] = "img-1,img-2", ["forwardTo"] = Auditor,
        ["deviceResults"] = new JsonArray(
            DeviceOf(Pump, identity, Item(Pump, Pressure, identity, "0.9", "1"), Item(Pump, Noise, identity, "quiet", "0")),
            DeviceOf(Fan, identity, Item(Fan, Vibration, identity, "2.1", "0")))
    };

    public async Task<JsonNode> SubmitAsync(string identity, int status = 1) =>
        await Send(As().PostAsJsonAsync("/api/app/work-result", Submission(identity, status)));

    /// <summary>
    /// Fails the test with the status code and body on any non-success response. An empty success
    /// body returns null, which tests use to detect a missing entity.
    /// </summary>
    public static async Task<JsonNode> Send(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return body.Length == 0 ? null : JsonNode.Parse(body);
    }

    /// <summary>
    /// For expected failures: returns the status code and error.code from the JSON body, with a
    /// null code when that field is absent.
    /// </summary>
    public static async Task<(int Status, string Code)> Fails(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync());
        return ((int)response.StatusCode, body?["error"]?["code"]?.GetValue<string>());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled connections can keep the database file open, so the pools are cleared before the
        // file is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }

    private class CollectingLoggerProvider : ILoggerProvider
    {
        private readonly ConcurrentQueue<string> _logs;

        public CollectingLoggerProvider(ConcurrentQueue<string> logs) => _logs = logs;

        /// <summary>
        /// Every logger category writes into the same shared queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => new CollectingLogger(_logs);

        public void Dispose()
        {
        }
    }

    private class CollectingLogger : ILogger
    {
        private readonly ConcurrentQueue<string> _logs;

        public CollectingLogger(ConcurrentQueue<string> logs) => _logs = logs;

        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Information and above are captured; lower levels are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        /// <summary>
        /// Stores only the formatted message; the exception reaches the formatter but is not
        /// recorded on its own.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            _logs.Enqueue(formatter(state, exception));
    }
}
