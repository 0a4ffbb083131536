/*
 * Exercises the device-inspect-result endpoints end to end: listing with ordering, filters and
 * statistics, single get and delete, create and update with items and notes, per-device history,
 * the abnormal-item check and the last result of a device. Request bodies come from the ExecHost
 * builders and are posted as the Worker user. Each test uses a fresh identity, so its rows can be
 * queried apart from other tests sharing the same database file. Items and notes written as side
 * effects are read back through the inspect-item-result and inspect-result endpoints.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using static Jalrinix.StandardWork.Exec.Tests.ExecHost;

namespace Jalrinix.StandardWork.Exec.Tests;

public class DeviceResultTests : IClassFixture<ExecHost>
{
    private readonly ExecHost _host;
    private readonly HttpClient _client;

    public DeviceResultTests(ExecHost host)
    {
        _host = host;
        _client = host.As();
    }

    /// <summary>
    /// Returns the items array of a device result list query; query is appended as raw query-string
    /// text.
    /// </summary>
    private async Task<JsonArray> Devices(string query) =>
        (await Send(_client.GetAsync($"/api/app/device-inspect-result?{query}")))!["items"]!.AsArray();

    /// <summary>
    /// Lists the inspect item results of one work result identity across all of its devices.
    /// </summary>
    private async Task<JsonArray> Items(string identity) =>
        (await Send(_client.GetAsync($"/api/app/inspect-item-result?WorkResultIdentity={identity}")))!["items"]!.AsArray();

    [Fact]
    public async Task List_holds_task_group_ordered_items_and_statistics()
    {
        var identity = Guid.NewGuid().ToString();
        var submission = Submission(identity);
        // The pump's items are submitted Noise first, then Pressure, so the order check below
        // shows the list sorts them rather than keeping submission order.
        submission["deviceResults"]![0]!["inspectItemResults"] = new JsonArray(
            Item(Pump, Noise, identity, "quiet", "0"), Item(Pump, Pressure, identity, "0.9", "1"));
        await Send(_client.PostAsJsonAsync("/api/app/work-result", submission));
        // Statistics are computed only on request, and the statistic fields asserted below depend
        // on this call.
        await Send(_client.PostAsJsonAsync("/api/app/work-result-statistic/statistic", new { workResultIdentity = identity }));

        var devices = await Devices($"WorkResultIdentity={identity}");
        Assert.Equal(new[] { Pump, Fan }, devices.Select(x => x!["deviceId"]!.GetValue<string>()));
        var pump = devices[0]!;
        Assert.Equal(1, pump["taskGroup"]!["sortNum"]!.GetValue<int>());
        Assert.Equal(new[] { Pressure, Noise }, pump["inspectItemResults"]!.AsArray().Select(x => x!["inspectItemId"]!.GetValue<string>()));
        // The count of 3 against 2 submitted pump items splits into one normal (Noise, level 0),
        // one abnormal (Pressure, level 1) and one missed item; the statistics DTO counts only the
        // 2 submitted.
        Assert.Equal(3, pump["inspectItemCount"]!.GetValue<int>());
        Assert.Equal(1, pump["abnormalCount"]!.GetValue<int>());
        Assert.Equal(1, pump["normalCount"]!.GetValue<int>());
        Assert.Equal(1, pump["missItem"]!.GetValue<int>());
        Assert.Equal(2, pump["deviceInspectResultStatisticsDto"]!["inspectItemCount"]!.GetValue<int>());
        Assert.True(pump["deviceStatisticsDto"]!["inspectCount"]!.GetValue<int>() >= 1);

        Assert.Single(await Devices($"WorkResultIdentity={identity}&ResultStatus=1"));
        // DeviceOf names a device "device " plus the last character of its id, so "device 2"
        // matches only Fan.
        Assert.Single(await Devices($"WorkResultIdentity={identity}&Filter=device 2"));
        // Both devices were posted by the Worker client, so filtering by Worker returns both,
        // while Auditor, named only in forwardTo, gets none.
        Assert.Equal(2, (await Devices($"WorkResultIdentity={identity}&UserId={Worker}")).Count);
        Assert.Empty(await Devices($"WorkResultIdentity={identity}&UserId={Auditor}"));
        var outside = Guid.NewGuid().ToString();
        // A device with a random id belongs to no task group, so its taskGroup comes back null
        // while the others keep theirs.
        await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result", DeviceOf(outside, identity)));
        Assert.Null((await Devices($"WorkResultIdentity={identity}")).Single(x => x!["deviceId"]!.GetValue<string>() == outside)!["taskGroup"]);
    }

    [Fact]
    public async Task Get_and_delete_one()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);
        var id = (await Devices($"WorkResultIdentity={identity}&DeviceId={Fan}"))[0]!["id"]!.GetValue<string>();

        var device = await Send(_client.GetAsync($"/api/app/device-inspect-result/{id}"));
        Assert.Equal(Fan, device!["deviceId"]!.GetValue<string>());

        await Send(_client.DeleteAsync($"/api/app/device-inspect-result/{id}"));
        // After deletion the get still succeeds but with an empty body, which Send turns into
        // null.
        Assert.Null(await Send(_client.GetAsync($"/api/app/device-inspect-result/{id}")));
    }

    [Fact]
    public async Task Create_stores_items_and_remark()
    {
        var identity = Guid.NewGuid().ToString();
        var input = DeviceOf(Box, identity, Item(Box, DoorLock, identity, "open", "2"));
        // The remark is stored as a separate note, read back below through inspect-result with the
        // device id attached.
        input["remark"] = "door left open";

        var created = await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result", input));

        // The single item carries importance level 2, and the created result reports resultStatus
        // 1.
        Assert.Equal(1, created!["resultStatus"]!.GetValue<int>());
        // The input carries no workVersion, so 1.0 is filled in by the service.
        Assert.Equal("1.0", created["workVersion"]!.GetValue<string>());
        Assert.Equal("open", (await Items(identity)).Single()!["result"]!.GetValue<string>());
        var notes = await Send(_client.GetAsync($"/api/app/inspect-result?WorkResultIdentity={identity}"));
        Assert.Equal("door left open", notes!["items"]![0]!["text"]!.GetValue<string>());
        Assert.Equal(Box, notes["items"]![0]!["deviceId"]!.GetValue<string>());
    }

    [Fact]
    public async Task Update_adds_a_note_and_new_items_and_answers_null_for_an_unknown_id()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);
        var id = (await Devices($"WorkResultIdentity={identity}&DeviceId={Fan}"))[0]!["id"]!.GetValue<string>();
        // The update carries Fan's existing Vibration item with a new value, an item id not yet on
        // this result, and a note.
        var input = new JsonObject
        {
            ["deviceId"] = Fan, ["workResultIdentity"] = identity, ["statusName"] = "running",
            ["inspectResult"] = new JsonObject { ["workResultIdentity"] = identity, ["deviceId"] = Fan, ["text"] = "belt checked" },
            ["inspectItemResults"] = new JsonArray(Item(Fan, Vibration, identity, "again", "0"), Item(Fan, "3a1c4000-0000-0000-0000-000000000005", identity, "worn", "1"))
        };

        var updated = await Send(_client.PutAsJsonAsync($"/api/app/device-inspect-result/{id}", input));

        Assert.Equal("running", updated!["statusName"]!.GetValue<string>());
        Assert.Equal(1, updated["resultStatus"]!.GetValue<int>());
        var fanItems = (await Items(identity)).Where(x => x!["deviceId"]!.GetValue<string>() == Fan).ToList();
        Assert.Equal(2, fanItems.Count);
        // The existing Vibration item keeps its submitted 2.1 rather than "again": the update only
        // adds items not yet present.
        Assert.Equal("2.1", fanItems.Single(x => x!["inspectItemId"]!.GetValue<string>() == Vibration)!["result"]!.GetValue<string>());
        var notes = await Send(_client.GetAsync($"/api/app/inspect-result?WorkResultIdentity={identity}&DeviceId={Fan}"));
        Assert.Equal("belt checked", notes!["items"]![0]!["text"]!.GetValue<string>());
        // An unknown id is answered with success and an empty body, which Send returns as null.
        Assert.Null(await Send(_client.PutAsJsonAsync($"/api/app/device-inspect-result/{Guid.NewGuid()}", input)));
    }

    [Fact]
    public async Task History_of_a_device_between_dates_has_its_counts()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);
        // Statistics and a check on the pump are both needed before the history entry carries its
        // counts and a checkCount of at least one.
        await Send(_client.PostAsJsonAsync("/api/app/work-result-statistic/statistic", new { workResultIdentity = identity }));
        await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result/check",
            new { workResultIdentity = identity, workId = WorkId, workName = "Pump room patrol", deviceId = Pump, deviceName = "device 1" }));

        // StartTime and EndTime are both today's date, so the range has to cover the whole day for
        // the 08:30 entry to appear.
        var history = (await Send(_client.GetAsync($"/api/app/device-inspect-result/get-device-history-inspect-result?DeviceId={Pump}&StartTime={Today}&EndTime={Today}")))!.AsArray();
        var entry = history.Single(x => x!["workResultIdentity"]!.GetValue<string>() == identity)!;
        Assert.Equal(2, entry["inspectItemCount"]!.GetValue<int>());
        Assert.Equal(1, entry["abnormalCount"]!.GetValue<int>());
        Assert.True(entry["checkCount"]!.GetValue<int>() >= 1);
        Assert.Equal(1, entry["normalCount"]!.GetValue<int>());
        var earlier = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd");
        // Three days earlier holds no entry for this pump.
        Assert.Empty((await Send(_client.GetAsync($"/api/app/device-inspect-result/get-device-history-inspect-result?DeviceId={Pump}&StartTime={earlier}&EndTime={earlier}")))!.AsArray());
    }

    [Fact]
    public async Task Inspect_detail_is_recorded_with_item_details_and_notes()
    {
        var input = new JsonObject
        {
            ["assetId"] = Box, ["assetName"] = "Switch box 3", ["remark"] = "asset check",
            ["inspectItemDetails"] = new JsonArray(new JsonObject { ["inspectItemId"] = DoorLock, ["inspectItemName"] = "Door lock", ["value"] = "ok", ["remark"] = "oiled" })
        };

        // No work result identity is given, so the detail's own id then serves as the identity of
        // the notes it writes.
        var detail = await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result/create-inspect-detail", input));

        Assert.Equal("ok", detail!["inspectItemDetails"]![0]!["value"]!.GetValue<string>());
        Assert.NotEqual(default, DateTime.Parse(detail["submitTime"]!.GetValue<string>()));
        var notes = await Send(_client.GetAsync($"/api/app/inspect-result?WorkResultIdentity={detail["id"]}"));
        // The asset remark and the item detail remark both become notes. Sorting makes the
        // comparison independent of storage order.
        Assert.Equal(new[] { "asset check", "oiled" }, notes!["items"]!.AsArray().Select(x => x!["text"]!.GetValue<string>()).OrderBy(x => x));
    }

    [Fact]
    public async Task Check_verifies_the_abnormal_items_of_a_device_and_requires_its_parameters()
    {
        var identity = Guid.NewGuid().ToString();
        var submission = Submission(identity);
        // Clears the level of the pump's second item (Noise), so only Pressure keeps a level.
        submission["deviceResults"]![0]!["inspectItemResults"]![1]!["importanceLevel"] = null;
        await Send(_client.PostAsJsonAsync("/api/app/work-result", submission));

        // Without workName, deviceId and deviceName the check is refused with 403 and error code
        // Exec:0001.
        Assert.Equal((403, "Exec:0001"), await Fails(_client.PostAsJsonAsync("/api/app/device-inspect-result/check", new { workResultIdentity = identity, workId = WorkId })));
        await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result/check",
            new { workResultIdentity = identity, workId = WorkId, workName = "Pump room patrol", deviceId = Pump, deviceName = "device 1" }));

        var items = await Items(identity);
        // Only the abnormal pump item Pressure is marked checked: Noise has no level, and Fan's
        // item is not on this device.
        Assert.Equal(new[] { Pressure }, items.Where(x => x!["check"]!.GetValue<int>() == 1).Select(x => x!["inspectItemId"]!.GetValue<string>()));
        var notes = await Send(_client.GetAsync($"/api/app/inspect-result?WorkResultIdentity={identity}&NodeType=3"));
        // The check note of node type 3 is the work name and the device name joined by a slash.
        Assert.Equal("Pump room patrol/device 1", notes!["items"]![0]!["text"]!.GetValue<string>());
    }

    [Fact]
    public async Task Last_result_of_a_device_holds_its_items()
    {
        // An earlier Fan result from a default submission, completed today.
        await _host.SubmitAsync(Guid.NewGuid().ToString());
        var identity = Guid.NewGuid().ToString();
        var device = DeviceOf(Fan, identity, Item(Fan, Vibration, identity, "9.9", "2"));
        // Completion set to tomorrow, in the sortable "s" format, makes this the latest Fan
        // result, which get-last-result must pick over the earlier one.
        device["completedTime"] = DateTime.Now.AddDays(1).ToString("s");
        await Send(_client.PostAsJsonAsync("/api/app/device-inspect-result", device));

        var last = await Send(_client.GetAsync($"/api/app/device-inspect-result/get-last-result?deviceId={Fan}"));

        Assert.Equal(identity, last!["workResultIdentity"]!.GetValue<string>());
        Assert.Equal("9.9", last["inspectItemResults"]![0]!["result"]!.GetValue<string>());
    }
}
