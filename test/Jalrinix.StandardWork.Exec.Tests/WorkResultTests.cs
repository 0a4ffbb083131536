using System.Net.Http.Json;
using System.Text.Json.Nodes;
using OfficeOpenXml;
using static Jalrinix.StandardWork.Exec.Tests.ExecHost;

namespace Jalrinix.StandardWork.Exec.Tests;

/// <summary>
/// All facts share one ExecHost, so each test uses a fresh GUID identity and filters by it.
/// </summary>
public class WorkResultTests : IClassFixture<ExecHost>
{
    private readonly ExecHost _host;
    private readonly HttpClient _client;

    public WorkResultTests(ExecHost host)
    {
        _host = host;
        _client = host.As();
    }

    /// <summary>
    /// Returns null once the result is deleted.
    /// </summary>
    private async Task<JsonNode> ByIdentity(string identity) =>
        await Send(_client.GetAsync($"/api/app/work-result/get-by-result-identifier?identifier={identity}"));

    private async Task Statistic(string identity) =>
        await Send(_client.PostAsJsonAsync("/api/app/work-result-statistic/statistic", new { workResultIdentity = identity }));

    [Fact]
    public async Task Submit_stores_result_devices_items_and_remark_and_a_second_submission_updates_it()
    {
        var identity = Guid.NewGuid().ToString();
        var created = await _host.SubmitAsync(identity);
        Assert.Matches(@"^PR-\d{4}-\d{4}$", created["code"]!.GetValue<string>());
        Assert.Equal("tablet-7", created["imei"]!.GetValue<string>());

        // A second submission with the same identity updates the stored result: the id stays the
        // same and only the end time changes.
        var again = Submission(identity);
        again["endTime"] = Today + "T10:00:00";
        await Send(_client.PostAsJsonAsync("/api/app/work-result/submit-work-result", again));

        var result = await ByIdentity(identity);
        Assert.Equal(created["id"]!.GetValue<string>(), result!["id"]!.GetValue<string>());
        // StartsWith because the serialized time may carry fractions or an offset.
        Assert.StartsWith(Today + "T10:00:00", result["endTime"]!.GetValue<string>());
        var devices = await Send(_client.GetAsync($"/api/app/device-inspect-result?WorkResultIdentity={identity}"));
        // Two device rows are stored while the statistics count three devices.
        Assert.Equal(2, devices!["totalCount"]!.GetValue<int>());
        var notes = await Send(_client.GetAsync($"/api/app/inspect-result?WorkResultIdentity={identity}&NodeType=0"));
        var note = notes!["items"]![0]!;
        Assert.Equal("pump room fine", note["text"]!.GetValue<string>());
        // Sorted because token order is not fixed.
        Assert.Equal(new[] { "img-1", "img-2" }, note["fileTokens"]!.AsArray().Select(x => x!.GetValue<string>()).OrderBy(x => x));
        Assert.Equal(Auditor, note["copyToUsers"]![0]!["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task Submit_sets_device_status_and_item_types_from_the_design()
    {
        var identity = Guid.NewGuid().ToString();
        var submission = Submission(identity);
        var empty = Item(Pump, Noise, identity, null, "0");
        empty["importanceLevel"] = null;
        // The item results come from the design. Pump, with the level "1" item, gets status 1.
        // Fan, with no items, gets 2. Box, with its one item, gets 0. The item with no value and
        // no importance level gets type 1.
        submission["deviceResults"] = new JsonArray(
            DeviceOf(Pump, identity, Item(Pump, Pressure, identity, "0.9", "1"), Item(Pump, Flow, identity, "3", "0"), empty),
            DeviceOf(Fan, identity),
            DeviceOf(Box, identity, Item(Box, DoorLock, identity, "locked", "0")));
        await Send(_client.PostAsJsonAsync("/api/app/work-result", submission));

        var devices = (await Send(_client.GetAsync($"/api/app/device-inspect-result?WorkResultIdentity={identity}")))!["items"]!.AsArray();
        int Status(string device) => devices.Single(x => x!["deviceId"]!.GetValue<string>() == device)!["resultStatus"]!.GetValue<int>();
        Assert.Equal(1, Status(Pump));
        Assert.Equal(2, Status(Fan));
        Assert.Equal(0, Status(Box));
        var items = devices.SelectMany(x => x!["inspectItemResults"]!.AsArray()).ToDictionary(x => x!["inspectItemId"]!.GetValue<string>(), x => x!["resultType"]!.GetValue<int>());
        Assert.Equal(0, items[Pressure]);
        Assert.Equal(2, items[Flow]);
        Assert.Equal(1, items[Noise]);
        Assert.Equal(2, items[DoorLock]);

        var frozen = DeviceOf(Box, Guid.NewGuid().ToString(), Item(Box, DoorLock, identity, "locked", "1"));
        // A device posted with status 1 comes back as 3 and stores none of its items.
        frozen["status"] = 1;
        var other = await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result", frozen));
        Assert.Equal(3, other!["resultStatus"]!.GetValue<int>());
        var stored = await Send(_client.GetAsync($"/api/app/inspect-item-result?WorkResultIdentity={frozen["workResultIdentity"]}"));
        Assert.Equal(0, stored!["totalCount"]!.GetValue<int>());
        var bare = await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result", DeviceOf(Box, Guid.NewGuid().ToString())));
        // The same empty device that gets status 2 inside a full submission gets 0 when posted
        // alone.
        Assert.Equal(0, bare!["resultStatus"]!.GetValue<int>());
    }

    [Fact]
    public async Task Get_by_id_and_identifier_returns_the_counts()
    {
        var identity = Guid.NewGuid().ToString();
        var created = await _host.SubmitAsync(identity);
        await Statistic(identity);

        var byId = await Send(_client.GetAsync($"/api/app/work-result/get?resultId={created["id"]}"));
        var byIdentity = await ByIdentity(identity);
        foreach (var result in new[] { byId, byIdentity })
        {
            // Devices: 3 = 1 normal + 1 abnormal + 1 missed. Items: 7 = 1 abnormal + 2 normal + 4
            // missed. Both reads need the statistic call above.
            Assert.Equal(3, result!["deviceCount"]!.GetValue<int>());
            Assert.Equal(1, result["normalDevice"]!.GetValue<int>());
            Assert.Equal(1, result["abnormalDevice"]!.GetValue<int>());
            Assert.Equal(1, result["missDevice"]!.GetValue<int>());
            Assert.Equal(7, result["itemCount"]!.GetValue<int>());
            Assert.Equal(1, result["abnormalItem"]!.GetValue<int>());
            Assert.Equal(2, result["normalItem"]!.GetValue<int>());
            Assert.Equal(4, result["missItem"]!.GetValue<int>());
            Assert.Equal(1, result["noteCount"]!.GetValue<int>());
            Assert.Equal(2, result["imgCount"]!.GetValue<int>());
            Assert.Equal("1.0", result["work"]!["current"]!["version"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task List_filters_and_exports_to_xlsx()
    {
        var identity = Guid.NewGuid().ToString();
        var code = (await _host.SubmitAsync(identity))["code"]!.GetValue<string>();

        var list = await Send(_client.GetAsync($"/api/app/work-result?WorkId={WorkId}&Filter={code}"));
        // The code is unique per result, so filtering by it gives exactly one row.
        Assert.Equal(1, list!["totalCount"]!.GetValue<int>());
        Assert.Equal(identity, list["items"]![0]!["workResultIdentity"]!.GetValue<string>());
        // The fixture result is not status 5, so adding Status=5 empties the list.
        var none = await Send(_client.GetAsync($"/api/app/work-result?Filter={code}&Status=5"));
        Assert.Equal(0, none!["totalCount"]!.GetValue<int>());

        var file = await Send(_client.PostAsJsonAsync("/api/app/work-result/work-result-export-excel", new { filter = code }));
        // The export content is a base64 xlsx.
        using var package = new ExcelPackage(new MemoryStream(Convert.FromBase64String(file!["content"]!.GetValue<string>())));
        var sheet = package.Workbook.Worksheets.First();
        Assert.Equal("编号", sheet.Cells[1, 1].Value);
        Assert.Equal(code, sheet.Cells[2, 1].Value);
        Assert.Equal("Pump room patrol", sheet.Cells[2, 2].Value);
        // Row 1 is the header and row 2 the only data row; an empty row 3 shows the filter held.
        Assert.Null(sheet.Cells[3, 1].Value);
    }

    [Fact]
    public async Task Update_and_delete()
    {
        var identity = Guid.NewGuid().ToString();
        var id = (await _host.SubmitAsync(identity))["id"]!.GetValue<string>();

        var updated = await Send(_client.PutAsJsonAsync($"/api/app/work-result/{id}", new { endTime = Today + "T11:00:00", workExecStatus = 5 }));
        Assert.Equal(5, updated!["workExecStatus"]!.GetValue<int>());
        Assert.Equal(5, (await ByIdentity(identity))!["workExecStatus"]!.GetValue<int>());

        await Send(_client.DeleteAsync($"/api/app/work-result/{id}"));
        // After delete, lookup by identity yields null rather than an error.
        Assert.Null(await ByIdentity(identity));
    }

    [Fact]
    public async Task Find_by_work_id_returns_the_latest()
    {
        await _host.SubmitAsync(Guid.NewGuid().ToString());
        var latest = Guid.NewGuid().ToString();
        await _host.SubmitAsync(latest);

        // Relies on the second submission being the newest for WorkId.
        var found = await Send(_client.PostAsync($"/api/app/work-result/find-by-work-id/{WorkId}", null));
        Assert.Equal(latest, found!["workResultIdentity"]!.GetValue<string>());
    }

    [Fact]
    public async Task Check_work_verifies_the_abnormal_items_and_requires_its_parameters()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);

        var missing = await Fails(_client.PostAsJsonAsync("/api/app/work-result/check-work", new { workResultIdentity = identity }));
        // Without workId and workName the check is refused with Exec:0001.
        Assert.Equal((403, "Exec:0001"), missing);
        await Send(_client.PostAsJsonAsync("/api/app/work-result/check-work", new { workResultIdentity = identity, workId = WorkId, workName = "Pump room patrol" }));

        var items = (await Send(_client.GetAsync($"/api/app/inspect-item-result?WorkResultIdentity={identity}")))!["items"]!.AsArray();
        // Only the abnormal Pressure item is marked checked, and the check adds a NodeType 2 note
        // for it.
        Assert.Equal(1, items.Single(x => x!["inspectItemId"]!.GetValue<string>() == Pressure)!["check"]!.GetValue<int>());
        Assert.All(items.Where(x => x!["inspectItemId"]!.GetValue<string>() != Pressure), x => Assert.Equal(0, x!["check"]!.GetValue<int>()));
        var notes = await Send(_client.GetAsync($"/api/app/inspect-result?WorkResultIdentity={identity}&NodeType=2"));
        Assert.Equal(Pressure, notes!["items"]![0]!["inspectItemId"]!.GetValue<string>());
    }

    [Fact]
    public async Task History_lists_completed_results_between_dates()
    {
        async Task<int> Count() => (await Send(_client.PostAsJsonAsync("/api/app/work-result/work-history-data",
            new { workId = WorkId, start = Today, end = Today })))!.AsArray().Count;
        var before = await Count();

        await _host.SubmitAsync(Guid.NewGuid().ToString());
        await _host.SubmitAsync(Guid.NewGuid().ToString(), status: 5);

        // Only completed results count: of the two submissions, the status 5 one is left out, so
        // the count grows by 1.
        Assert.Equal(before + 1, await Count());
    }

    [Fact]
    public async Task Export_rows_hold_each_device_and_its_items()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);

        var rows = (await Send(_client.PostAsync($"/api/app/work-result/export-excel?identity={identity}", null)))!.AsArray();
        var pump = rows.Single(x => x!["deviceName"]!.GetValue<string>() == "device 1")!;
        Assert.Equal("Pump room patrol", pump["workName"]!.GetValue<string>());
        Assert.Equal(new[] { "0.9", "quiet" }, pump["items"]!.AsArray().Select(x => x!["result"]!.GetValue<string>()).OrderBy(x => x));
        Assert.Equal("zhang.wei", pump["items"]![0]!["user"]!.GetValue<string>());
        // One row per submitted device; the missed Box has none.
        Assert.Equal(2, rows.Count);
    }

    [Fact]
    public async Task Miss_check_lists_the_task_groups_not_inspected()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);

        var groups = await Send(_client.GetAsync($"/api/app/work-result/get-miss-check-task-group-list?workResultIdentity={identity}"));
        Assert.Equal(1, groups!["totalCount"]!.GetValue<int>());
        // Box is the only device not inspected, so it forms the single group, holding two tasks.
        Assert.Equal(Box, groups["items"]![0]!["taskGroup"]!["deviceId"]!.GetValue<string>());
        Assert.Equal(2, groups["items"]![0]!["tasks"]!.AsArray().Count);
    }

    [Fact]
    public async Task Details_hold_devices_items_and_notes_and_are_cached()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);
        var url = $"/api/app/work-result/get-work-result-details?workResultIdentity={identity}";

        var details = await Send(_client.GetAsync(url));
        Assert.Equal(identity, details!["result"]!["workResultIdentity"]!.GetValue<string>());
        Assert.Equal(2, details["deviceResults"]!.AsArray().Count);
        Assert.Equal(3, details["deviceResults"]!.AsArray().Sum(x => x!["inspectItemResults"]!.AsArray().Count));
        Assert.Single(details["notes"]!.AsArray());

        await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result", DeviceOf(Box, identity)));
        // Posting another device for the same identity still shows two devices, because the
        // earlier details are served from cache.
        Assert.Equal(2, (await Send(_client.GetAsync(url)))!["deviceResults"]!.AsArray().Count);
    }

    [Fact]
    public async Task Exec_statistic_queues_statistics_for_completed_results()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);

        await Send(_client.PostAsJsonAsync("/api/app/work-result/exec-statistic", new { maxResultCount = 1 }));

        // Statistics are queued rather than computed inline, so poll until they appear.
        await _host.WaitForAsync(async () => (await ByIdentity(identity))!["statistics"] != null, 25);
        Assert.Equal(3, (await ByIdentity(identity))!["statistics"]!["deviceCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task Event_push_settings_are_kept_per_tenant()
    {
        await Send(_client.PostAsJsonAsync("/api/app/work-result/work-result-setting", new { autoPushEvent = true, pushEventAfterAudited = false }));
        var setting = await Send(_client.GetAsync("/api/app/work-result/get-work-result-setting"));
        // Both flags are flipped and read back in both states, so a default value cannot pass.
        Assert.True(setting!["autoPushEvent"]!.GetValue<bool>());
        Assert.False(setting["pushEventAfterAudited"]!.GetValue<bool>());

        await Send(_client.PostAsJsonAsync("/api/app/work-result/work-result-setting", new { autoPushEvent = false, pushEventAfterAudited = true }));
        setting = await Send(_client.GetAsync("/api/app/work-result/get-work-result-setting"));
        Assert.False(setting!["autoPushEvent"]!.GetValue<bool>());
        Assert.True(setting["pushEventAfterAudited"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Push_publishes_one_event_per_abnormal_item_and_refuses_an_unknown_id()
    {
        var identity = Guid.NewGuid().ToString();
        var id = (await _host.SubmitAsync(identity))["id"]!.GetValue<string>();

        await Send(_client.PostAsync($"/api/app/work-result/push/{id}", null));

        // Events are published asynchronously; wait for the log line before counting.
        await _host.WaitForLogAsync($"WorkResultInspectItemEto {{\"WorkResultIdentity\":\"{identity}\"");
        var events = _host.Logs.Where(x => x.Contains("WorkResultInspectItemEto") && x.Contains(identity)).ToList();
        // One event because only one item is abnormal.
        Assert.Single(events);
        Assert.Contains("\"DeviceCode\":\"PUMP-01\"", events[0]);
        Assert.Contains($"\"InspectItemId\":\"{Pressure}\"", events[0]);
        Assert.Equal(403, (await Fails(_client.PostAsync($"/api/app/work-result/push/{Guid.NewGuid()}", null))).Status);
    }
}
