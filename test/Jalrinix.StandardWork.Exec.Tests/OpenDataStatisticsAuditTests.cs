/*
 * Integration tests for the work-result statistics, open-data and audit HTTP endpoints, all driven
 * through clients from one ExecHost fixture. Each test submits work results, often asks the
 * statistic endpoint to compute figures for them, then reads them back through another endpoint
 * and checks counts, filters, status codes and error codes. xUnit shares one fixture instance
 * across the class, so results from other tests may already exist. That is why several tests
 * compare before-and-after deltas or pick their own result by id instead of asserting absolute
 * totals.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using static Jalrinix.StandardWork.Exec.Tests.ExecHost;

namespace Jalrinix.StandardWork.Exec.Tests;

public class OpenDataStatisticsAuditTests : IClassFixture<ExecHost>
{
    private readonly ExecHost _host;
    /// <summary>
    /// Default client from the fixture, used for submitting and reading; audits that must succeed
    /// use a separate client built with As(Auditor).
    /// </summary>
    private readonly HttpClient _client;

    public OpenDataStatisticsAuditTests(ExecHost host)
    {
        _host = host;
        _client = host.As();
    }

    /// <summary>
    /// Each call uses a fresh GUID identity, so statistics are computed only for this result. It
    /// returns the id, which result lookups and audits use, and the identity, which the statistic
    /// and device-result endpoints key on.
    /// </summary>
    private async Task<(string Id, string Identity)> SubmitWithStatisticsAsync(int status = 1)
    {
        var identity = Guid.NewGuid().ToString();
        var id = (await _host.SubmitAsync(identity, status))["id"]!.GetValue<string>();
        // Audit and statistic reads later in this class need computed statistics, so this step
        // runs before the pair is returned.
        await Send(_client.PostAsJsonAsync("/api/app/work-result-statistic/statistic", new { workResultIdentity = identity }));
        return (id, identity);
    }

    [Fact]
    public async Task Device_statistics_count_its_results_and_items()
    {
        var before = await Send(_client.GetAsync($"/api/app/open-data/get-device-statistics?deviceId={Pump}"));
        await _host.SubmitAsync(Guid.NewGuid().ToString());

        var after = await Send(_client.GetAsync($"/api/app/open-data/get-device-statistics?deviceId={Pump}"));

        // Deltas show that one submission adds one check for Pump, two inspected items and one
        // exceptional item.
        Assert.Equal(before!["checkTimes"]!.GetValue<int>() + 1, after!["checkTimes"]!.GetValue<int>());
        Assert.Equal(before["inspectItemCount"]!.GetValue<int>() + 2, after["inspectItemCount"]!.GetValue<int>());
        Assert.Equal(before["exceptionalInspectItemCount"]!.GetValue<int>() + 1, after["exceptionalInspectItemCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task Latest_item_results_of_a_device_name_their_executors()
    {
        await _host.SubmitAsync(Guid.NewGuid().ToString());

        var latest = (await Send(_client.GetAsync($"/api/app/open-data/get-inspect-item-result-statistic?DeviceId={Pump}")))!.AsArray();

        var pressure = latest.First(x => x!["inspectItemName"]!.GetValue<string>() == "item 1")!;
        Assert.Equal("Zhang Wei", pressure["execUsers"]!.GetValue<string>());
        Assert.True(pressure["isAbnormal"]!.GetValue<bool>());
        Assert.Equal("Unqualified", pressure["importanceLevel"]!.GetValue<string>());
        // Besides the content of the "item 1" row, the endpoint is expected to return no more than
        // ten rows.
        Assert.True(latest.Count <= 10);
    }

    [Fact]
    public async Task Totals_for_today_week_month_and_year_count_only_their_period()
    {
        // Types 0 to 3 select today, week, month and year. The before snapshots are stored in that
        // order, so before[type] pairs with the same period after submitting.
        async Task<JsonNode> Totals(int type) => await Send(_client.GetAsync($"/api/app/open-data/get-work-result-statistics?StatisticType={type}"));
        var types = new[] { 0, 1, 2, 3 };
        var before = new List<JsonNode>();
        foreach (var type in types)
        {
            before.Add(await Totals(type));
        }

        // This result is posted by hand rather than through SubmitAsync because its start and end
        // times must be moved back 400 days, outside even the year period.
        var old = Guid.NewGuid().ToString();
        var submission = Submission(old);
        var day = DateTime.Today.AddDays(-400).ToString("yyyy-MM-dd");
        (submission["startTime"], submission["endTime"]) = (day + "T08:00:00", day + "T09:30:00");
        await Send(_client.PostAsJsonAsync("/api/app/work-result", submission));
        // Statistics are computed for the backdated result too, so the test checks that the period
        // filter excludes it, not merely that it has no statistics.
        await Send(_client.PostAsJsonAsync("/api/app/work-result-statistic/statistic", new { workResultIdentity = old }));
        await SubmitWithStatisticsAsync();

        foreach (var type in types)
        {
            var after = await Totals(type);
            double Change(string total) => after![total]!.GetValue<double>() - before[type]![total]!.GetValue<double>();
            // Only the current result should count, so every period rises by 3 devices, 1
            // exceptional device, 3 items and 1.5 hours. The backdated run, 08:00 to 09:30, is
            // also 1.5 hours; if it were counted, duration would rise by 3.0. Rounding to three
            // places absorbs floating-point drift from subtracting two totals.
            Assert.Equal((3.0, 1.0, 3.0, 1.5), (Change("deviceCount"), Change("exceptionalDeviceCount"), Change("inspectItemCount"), Math.Round(Change("duration"), 3)));
        }
    }

    [Fact]
    public async Task Search_returns_results_with_statistics_and_executors_by_filter()
    {
        var (id, identity) = await SubmitWithStatisticsAsync();
        // A second result without computed statistics sits alongside it, so Single must locate the
        // intended hit by id.
        await _host.SubmitAsync(Guid.NewGuid().ToString());

        async Task<JsonNode> Search(object input) => await Send(_client.PostAsJsonAsync("/api/app/open-data/seach-work-result-list", input));
        // Every filter is set at once, and the result computed above must satisfy all of them.
        var found = await Search(new { deviceIds = new[] { Pump }, isAbnormal = true, inspectItemId = Pressure, importanceLevel = "1", userId = Worker, workflowStatus = 1 });
        var hit = found!["items"]!.AsArray().Single(x => x!["result"]!["id"]!.GetValue<string>() == id)!;
        Assert.Equal(3, hit["statistics"]!["deviceCount"]!.GetValue<int>());
        Assert.Equal("zhang.wei", hit["execUsers"]![0]!["userName"]!.GetValue<string>());
        // totalCount equal to the number of items shows that every match came back in one
        // response.
        Assert.Equal(found["items"]!.AsArray().Count, found["totalCount"]!.GetValue<int>());

        // Each single filter that contradicts the result must drop it: not abnormal, another
        // device, or another user.
        Assert.DoesNotContain((await Search(new { isAbnormal = false }))!["items"]!.AsArray(), x => x!["result"]!["id"]!.GetValue<string>() == id);
        Assert.DoesNotContain((await Search(new { deviceIds = new[] { Box } }))!["items"]!.AsArray(), x => x!["result"]!["id"]!.GetValue<string>() == id);
        Assert.DoesNotContain((await Search(new { userId = Auditor }))!["items"]!.AsArray(), x => x!["result"]!["id"]!.GetValue<string>() == id);
    }

    [Fact]
    public async Task Statistics_are_computed_for_one_result_or_a_period()
    {
        var identity = Guid.NewGuid().ToString();
        var id = (await _host.SubmitAsync(identity))["id"]!.GetValue<string>();
        var result = $"/api/app/work-result/get?resultId={id}";
        // Before any computation, the result carries no statistics object at all.
        Assert.Null((await Send(_client.GetAsync(result)))!["statistics"]);

        // Statistics are computed by period here (begin = Today), not by identity, and that still
        // reaches the result submitted just above.
        await Send(_client.PostAsJsonAsync("/api/app/work-result-statistic/statistic", new { begin = Today }));

        var statistics = (await Send(_client.GetAsync(result)))!["statistics"]!;
        // For one submission: 3 devices, of which 1 is exceptional and 1 missed, 3 items with 1
        // exceptional, 1 note, 2 images and 1.5 hours.
        Assert.Equal((3, 1, 1), (statistics["deviceCount"]!.GetValue<int>(), statistics["exceptionalDeviceCount"]!.GetValue<int>(), statistics["missDeviceCount"]!.GetValue<int>()));
        Assert.Equal((3, 1), (statistics["inspectItemCount"]!.GetValue<int>(), statistics["exceptionalInspectItemCount"]!.GetValue<int>()));
        Assert.Equal((1, 2, 1.5), (statistics["noteCount"]!.GetValue<int>(), statistics["imgCount"]!.GetValue<int>(), statistics["duration"]!.GetValue<double>()));
    }

    [Fact]
    public async Task Device_statistics_are_read_by_result_devices_or_period_and_need_one_of_them()
    {
        var (_, identity) = await SubmitWithStatisticsAsync();
        var (_, later) = await SubmitWithStatisticsAsync();

        var byResult = (await Send(_client.GetAsync($"/api/app/device-result-statistics/get?workResultIdentity={identity}")))!["items"]!.AsArray();
        // The first result's statistics cover two devices, and the Pump row counts one exceptional
        // item and carries the device name.
        Assert.Equal(2, byResult.Count);
        Assert.Equal(1, byResult.Single(x => x!["deviceId"]!.GetValue<string>() == Pump)!["exceptionInspectItemCount"]!.GetValue<int>());
        Assert.Equal("device 1", byResult.Single(x => x!["deviceId"]!.GetValue<string>() == Pump)!["result"]!["deviceName"]!.GetValue<string>());

        // Asked with the later identity and a begin at the end of today, the endpoint must leave
        // out that later result but include the earlier one.
        var latest = (await Send(_client.GetAsync($"/api/app/device-result-statistics/get-lastest?WorkResultIdentity={later}&Begin={Today}T23:59:59")))!["items"]!.AsArray();
        Assert.DoesNotContain(latest, x => x!["workResultIdentity"]!.GetValue<string>() == later);
        Assert.Contains(latest, x => x!["workResultIdentity"]!.GetValue<string>() == identity);
        var byDevice = (await Send(_client.GetAsync($"/api/app/device-result-statistics/get-lastest?DeviceIds={Fan}")))!["items"]!.AsArray();
        Assert.All(byDevice, x => Assert.Equal(Fan, x!["deviceId"]!.GetValue<string>()));
        // With neither an identity, devices nor a period, the request is refused with 403.
        Assert.Equal(403, (await Fails(_client.GetAsync("/api/app/device-result-statistics/get-lastest"))).Status);

        var period = (await Send(_client.GetAsync($"/api/app/device-result-statistics?Begin={Today}&End={Today}T23:59:59&DeviceId={Fan}")))!["items"]!.AsArray();
        Assert.Contains(period, x => x!["workResultIdentity"]!.GetValue<string>() == later);
        Assert.All(period, x => Assert.Equal(Fan, x!["deviceId"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Audit_is_refused_to_non_auditors_uncompleted_results_and_twice()
    {
        var auditor = _host.As(Auditor);
        var (id, _) = await SubmitWithStatisticsAsync();
        // Status 5 gives a result the audit endpoint refuses as not completed.
        var (returned, _) = await SubmitWithStatisticsAsync(status: 5);
        object Audit(string result) => new { workResultId = new[] { result }, onTimeStars = 5, qualityStars = 4, remark = "good" };

        // The default client is not an auditor, so it gets Exec:0005 even for a valid completed
        // result.
        Assert.Equal((403, "Exec:0005"), await Fails(_client.PostAsJsonAsync("/api/app/work-audit/audit-work-result", Audit(id))));
        Assert.Equal((403, "Exec:0003"), await Fails(auditor.PostAsJsonAsync("/api/app/work-audit/audit-work-result", Audit(returned))));
        // A successful audit returns one record per id, carrying the stars sent and the auditor's
        // user name.
        var audits = (await Send(auditor.PostAsJsonAsync("/api/app/work-audit/audit-work-result", Audit(id))))!.AsArray();

        Assert.Equal((5, "li.na"), (audits.Single()!["onTimeStars"]!.GetValue<int>(), audits.Single()!["userData"]!["userName"]!.GetValue<string>()));
        // After a star audit the result's status is 3.
        Assert.Equal(3, (await Send(_client.GetAsync($"/api/app/work-result/get?resultId={id}")))!["workExecStatus"]!.GetValue<int>());
        // Auditing the same result again is refused.
        Assert.Equal(403, (await Fails(auditor.PostAsJsonAsync("/api/app/work-audit/audit-work-result", Audit(id)))).Status);
        // An empty id list fails with its own code, Exec:0002.
        Assert.Equal((403, "Exec:0002"), await Fails(auditor.PostAsJsonAsync("/api/app/work-audit/audit-work-result", new { workResultId = Array.Empty<string>() })));
    }

    [Fact]
    public async Task Overall_audit_passes_refuses_or_returns()
    {
        // Overall audit choice 1 gives status 3, choice 2 gives status 4 and choice 3 gives status
        // 5. Each choice gets a fresh result because an audited result's status has already
        // changed.
        foreach (var (choice, status) in new[] { (1, 3), (2, 4), (3, 5) })
        {
            var (id, _) = await SubmitWithStatisticsAsync();
            await Send(_host.As(Auditor).PostAsJsonAsync("/api/app/work-audit/multi-audit-work-result", new { businessId = id, result = choice, remark = "overall" }));
            Assert.Equal(status, (await Send(_client.GetAsync($"/api/app/work-result/get?resultId={id}")))!["workExecStatus"]!.GetValue<int>());
        }
    }

    [Fact]
    public async Task Audits_are_read_by_result_by_ids_and_with_the_auditors()
    {
        var (id, _) = await SubmitWithStatisticsAsync();
        var audit = (await Send(_host.As(Auditor).PostAsJsonAsync("/api/app/work-audit/audit-work-result", new { workResultId = new[] { id }, onTimeStars = 3 })))!.AsArray().Single()!;
        // One star audit and one overall audit on the same result produce the two records read
        // back below.
        await Send(_host.As(Auditor).PostAsJsonAsync("/api/app/work-audit/multi-audit-work-result", new { businessId = id, result = 1 }));

        var byResult = (await Send(_client.GetAsync($"/api/app/work-audit/get-audit-result-by-work-result-id?workResultId={id}")))!.AsArray();
        Assert.Equal(2, byResult.Count);
        var byIds = (await Send(_client.GetAsync($"/api/app/work-audit/get-list-audit-result?ids={audit["id"]}")))!.AsArray();
        Assert.Equal(3, byIds.Single()!["onTimeStars"]!.GetValue<int>());

        var info = (await Send(_client.GetAsync($"/api/app/work-audit/get-work-result-audit-info?workResultId={id}")))!["items"]!.AsArray();
        // Info lists the star audit first with its auditor, then the overall audit, which has no
        // auditor and is flagged comprehensive.
        Assert.Equal("li.na", info[0]!["auditor"]!["userName"]!.GetValue<string>());
        Assert.Equal(3, info[0]!["auditResult"]!["onTimeStars"]!.GetValue<int>());
        Assert.Null(info[1]!["auditor"]);
        Assert.True(info[1]!["auditResult"]!["comprehensive"]!.GetValue<bool>());
        // An id that matches no result yields an empty items list, not an error.
        Assert.Empty((await Send(_client.GetAsync($"/api/app/work-audit/get-work-result-audit-info?workResultId={Guid.NewGuid()}")))!["items"]!.AsArray());
    }
}
