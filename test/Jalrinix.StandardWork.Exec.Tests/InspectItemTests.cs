/*
 * Exercises the inspect-item-result, inspect-item-result-record and inspect-result endpoints.
 * Covered are single and batch creation, reading, filtering, updating, deleting and history, the
 * check flow with its counts, rewriting a result, records keyed by name and time, and notes with
 * files and copied users. Most tests start from the ExecHost default submission under a fresh
 * identity and then act on its items. Side effects such as notes and notifications are read back
 * through the note list and the host's notification service.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jalrinix.NotificationManagement.Notifications;
using static Jalrinix.StandardWork.Exec.Tests.ExecHost;

namespace Jalrinix.StandardWork.Exec.Tests;

public class InspectItemTests : IClassFixture<ExecHost>
{
    /// <summary>
    /// An item id absent from the default submission, used for items created directly.
    /// </summary>
    private const string Belt = "3a1c4000-0000-0000-0000-000000000005";
    private readonly ExecHost _host;
    private readonly HttpClient _client;

    public InspectItemTests(ExecHost host)
    {
        _host = host;
        _client = host.As();
    }

    /// <summary>
    /// Lists inspect item results; query is raw query-string text.
    /// </summary>
    private async Task<JsonArray> Items(string query) =>
        (await Send(_client.GetAsync($"/api/app/inspect-item-result?{query}")))!["items"]!.AsArray();

    /// <summary>
    /// Lists notes from inspect-result; query is raw query-string text.
    /// </summary>
    private async Task<JsonArray> Notes(string query) =>
        (await Send(_client.GetAsync($"/api/app/inspect-result?{query}")))!["items"]!.AsArray();

    [Fact]
    public async Task Create_with_remark_and_repair_note_and_batch_skips_existing_items()
    {
        var identity = Guid.NewGuid().ToString();
        var input = Item(Fan, Belt, identity, "worn", "1");
        input["remark"] = "belt worn";
        // The repair note's remark is not among this identity's notes: only the item remark shows
        // up below.
        input["repairNote"] = new JsonObject { ["remark"] = "replace belt" };

        var created = await Send(_client.PostAsJsonAsync("/api/app/inspect-item-result", input));

        // A non-numeric result such as "worn" is stored with data type "text".
        Assert.Equal("text", created!["dataType"]!.GetValue<string>());
        var note = (await Notes($"WorkResultIdentity={identity}")).Single()!;
        Assert.Equal((1, "belt worn"), (note["noteType"]!.GetValue<int>(), note["text"]!.GetValue<string>()));

        // The batch repeats Belt with a different result and adds Vibration. The existing Belt is
        // skipped, not overwritten, leaving two items with Belt still "worn".
        var batch = new JsonArray(Item(Fan, Belt, identity, "duplicate", "0"), Item(Fan, Vibration, identity, "2.0", "0"));
        await Send(_client.PostAsJsonAsync("/api/app/inspect-item-result/create-batch", batch));
        var items = await Items($"WorkResultIdentity={identity}");
        Assert.Equal(2, items.Count);
        Assert.Equal("worn", items.Single(x => x!["inspectItemId"]!.GetValue<string>() == Belt)!["result"]!.GetValue<string>());
    }

    [Fact]
    public async Task Get_list_update_delete_and_history()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);
        // Filter matches on result text, and only Noise has "quiet".
        Assert.Single(await Items($"WorkResultIdentity={identity}&Filter=quiet"));
        Assert.Single(await Items($"WorkResultIdentity={identity}&DeviceId={Fan}"));
        var id = (await Items($"WorkResultIdentity={identity}&DeviceId={Fan}"))[0]!["id"]!.GetValue<string>();

        var updated = await Send(_client.PutAsJsonAsync($"/api/app/inspect-item-result/{id}",
            new { inspectItemId = Vibration, deviceId = Fan, workResultIdentity = identity, result = "3.3", importanceLevel = "1" }));
        Assert.Equal("3.3", updated!["result"]!.GetValue<string>());
        Assert.Equal("1", (await Send(_client.GetAsync($"/api/app/inspect-item-result/{id}")))!["importanceLevel"]!.GetValue<string>());

        // Today's history of one inspect item can include items from other tests, so only
        // membership and each entry's item id are checked.
        var history = (await Send(_client.GetAsync($"/api/app/inspect-item-result/get-inspect-item-history-result?InspectItemId={Vibration}&Start={Today}&End={Today}")))!.AsArray();
        Assert.Contains(history, x => x!["id"]!.GetValue<string>() == id);
        Assert.All(history, x => Assert.Equal(Vibration, x!["inspectItemId"]!.GetValue<string>()));
        var earlier = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd");
        Assert.Empty((await Send(_client.GetAsync($"/api/app/inspect-item-result/get-inspect-item-history-result?InspectItemId={Vibration}&Start={earlier}&End={earlier}")))!.AsArray());

        await Send(_client.DeleteAsync($"/api/app/inspect-item-result/{id}"));
        Assert.Empty(await Items($"WorkResultIdentity={identity}&DeviceId={Fan}"));
    }

    [Fact]
    public async Task Check_verifies_one_item_with_a_note_and_counts_what_is_left()
    {
        var identity = Guid.NewGuid().ToString();
        await _host.SubmitAsync(identity);
        var count = $"/api/app/inspect-item-result/get-check-count?WorkResultIdentity={identity}";
        // Pressure is the only level 1 item in the default submission, hence one item to check.
        Assert.Equal(1, (await Send(_client.GetAsync(count)))!["checkNum"]!.GetValue<int>());

        // A check without the work and device parameters is refused with 403 and Exec:0001.
        Assert.Equal((403, "Exec:0001"), await Fails(_client.PostAsJsonAsync("/api/app/inspect-item-result/check", new { workResultIdentity = identity })));
        var checkedItem = await Send(_client.PostAsJsonAsync("/api/app/inspect-item-result/check", new
        {
            workResultIdentity = identity, workId = WorkId, workName = "Pump room patrol", deviceId = Pump, deviceName = "device 1",
            inspectItemId = Pressure, inspectName = "Pressure", remark = "verified on site"
        }));

        Assert.Equal(1, checkedItem!["check"]!.GetValue<int>());
        Assert.Equal("verified on site", checkedItem["checkRemark"]!.GetValue<string>());
        var counts = await Send(_client.GetAsync(count));
        // After Pressure is checked, allNum is 1 and checkNum 0, so checkNum counts the items
        // still waiting.
        Assert.Equal((1, 0), (counts!["allNum"]!.GetValue<int>(), counts["checkNum"]!.GetValue<int>()));
        // The check remark is written as a note of node type 2.
        Assert.Equal("verified on site", (await Notes($"WorkResultIdentity={identity}&NodeType=2")).Single()!["text"]!.GetValue<string>());
    }

    [Fact]
    public async Task Rewrite_keeps_both_values_moves_the_device_status_and_is_refused_once_approved()
    {
        var identity = Guid.NewGuid().ToString();
        var id = (await _host.SubmitAsync(identity))["id"]!.GetValue<string>();
        // Rewrites Pressure from 0.9 at level 1 to 1.2 at level 0.
        var rewrite = new { workResultIdentity = identity, inspectItemId = Pressure, result = "1.2", importanceLevel = "0", remark = "recalibrated" };

        await Send(_client.PostAsJsonAsync("/api/app/inspect-item-result/rewrite-result", rewrite));

        var item = (await Items($"WorkResultIdentity={identity}&DeviceId={Pump}")).Single(x => x!["inspectItemId"]!.GetValue<string>() == Pressure)!;
        // The item takes the new value and is flagged as rewritten, while the note keeps the old
        // and the new value.
        Assert.Equal(("1.2", true), (item["result"]!.GetValue<string>(), item["rewrite"]!.GetValue<bool>()));
        var note = (await Notes($"WorkResultIdentity={identity}&InspectItemId={Pressure}")).Single()!;
        Assert.Equal(("0.9", "1.2"), (note["oldValue"]!.GetValue<string>(), note["newValue"]!.GetValue<string>()));
        var pump = (await Send(_client.GetAsync($"/api/app/device-inspect-result?WorkResultIdentity={identity}&DeviceId={Pump}")))!["items"]![0]!;
        // With both pump items now at level 0, the pump's resultStatus reads 0.
        Assert.Equal(0, pump["resultStatus"]!.GetValue<int>());
        // Waits until the submission's background processing has filled in statistics before the
        // work result's status is changed.
        await _host.WaitForAsync(async () => (await Send(_client.GetAsync($"/api/app/work-result/get?resultId={id}")))!["statistics"] != null);

        await Send(_client.PutAsJsonAsync($"/api/app/work-result/{id}", new { workExecStatus = 3 }));
        // Once the work result is set to status 3, a further rewrite is refused with 403.
        Assert.Equal(403, (await Fails(_client.PostAsJsonAsync("/api/app/inspect-item-result/rewrite-result", rewrite))).Status);
    }

    [Fact]
    public async Task Records_are_saved_once_per_name_and_time_and_listed_by_names_between_dates()
    {
        var time = Today + "T10:00:00";
        await Send(_client.PostAsJsonAsync("/api/app/inspect-item-result-record", new { inspectItemName = "Tank level", result = "3.2", inspectTime = time }));
        // Same name and time as the first record; only one record for that pair remains, and this
        // response reports importanceLevel Unqualified.
        var second = await Send(_client.PostAsJsonAsync("/api/app/inspect-item-result-record", new { inspectItemName = "Tank level", result = "3.4", inspectTime = time }));
        await Send(_client.PostAsJsonAsync("/api/app/inspect-item-result-record", new { inspectItemName = "Oil level", result = "7", inspectTime = time }));
        Assert.Equal("Unqualified", second!["importanceLevel"]!.GetValue<string>());

        // Names filters by item name, so the Oil level record is left out; the space is
        // URL-encoded.
        var list = (await Send(_client.GetAsync($"/api/app/inspect-item-result-record?MinTime={Today}&MaxTime={Today}&Names=Tank%20level")))!["items"]!.AsArray();

        // The remaining record holds the second value, 3.4.
        Assert.Equal("3.4", list.Single()!["result"]!.GetValue<string>());
        var earlier = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        Assert.Empty((await Send(_client.GetAsync($"/api/app/inspect-item-result-record?MinTime={earlier}&MaxTime={earlier}&Names=Tank%20level")))!["items"]!.AsArray());
    }

    [Fact]
    public async Task Notes_carry_images_and_copied_users_who_are_notified()
    {
        var (identity, device) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        var created = await Send(_client.PostAsJsonAsync("/api/app/inspect-result",
            new { workResultIdentity = identity, deviceId = device, text = "see photo", fileTokens = "f1,f2", copyToUserIdStrs = Auditor + ",not-a-guid" }));
        var id = created!["id"]!.GetValue<string>();

        // fileTokens is sent as a comma-separated string and returned as an array; sorting removes
        // order dependence.
        Assert.Equal(new[] { "f1", "f2" }, created["fileTokens"]!.AsArray().Select(x => x!.GetValue<string>()).OrderBy(x => x));
        Assert.Equal("li.na", created["copyToUsers"]!.AsArray().Single()!["userName"]!.GetValue<string>());
        var notified = _host.Get<NotificationAppService>().Notifications.Where(x => x.Body.EntityId == id).ToList();
        // The copied user gets a CopyUserMessage notification targeted at exactly Auditor.
        Assert.Contains(notified, x => x.Body.MessageType == "StandardWork.CopyUserMessage" && x.TargetUserIds.SequenceEqual(new[] { Guid.Parse(Auditor) }));
        Assert.Equal("see photo", (await Send(_client.GetAsync($"/api/app/inspect-result/{id}")))!["text"]!.GetValue<string>());
        // get-check-list returns notes grouped in nested arrays, filterable by work result
        // identity or by device.
        var grouped = (await Send(_client.GetAsync($"/api/app/inspect-result/get-check-list?WorkResultIdentity={identity}")))!.AsArray();
        Assert.Equal(id, grouped.Single()!.AsArray().Single()!["id"]!.GetValue<string>());
        Assert.Equal(id, (await Send(_client.GetAsync($"/api/app/inspect-result/get-check-list?DeviceId={device}")))![0]![0]!["id"]!.GetValue<string>());

        await Send(_client.DeleteAsync($"/api/app/inspect-result/{id}"));
        // Deleting the note leaves none for this identity.
        Assert.Empty(await Notes($"WorkResultIdentity={identity}"));
    }
}
