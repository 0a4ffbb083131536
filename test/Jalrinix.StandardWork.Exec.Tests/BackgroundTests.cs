/*
 * Runs the service's background jobs and event handlers against a live ExecHost and checks what
 * they leave behind: published result events, workflow start and restart log lines, notifications
 * and device lookups. Each test submits a work result under a fresh GUID identity, so its log
 * lines and notifications can be told apart from those of other tests sharing the host. A test
 * then either polls logs or endpoints until the asynchronous work shows up, or runs a job directly
 * through RunAsync.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jalrinix.NotificationManagement.Notifications;
using Jalrinix.StandardWork.Exec.WorkResults.Jobs;
using Jalrinix.StandardWork.Exec.WorkResults.Notifications;
using Jalrinix.StandardWork.Exec.WorkResultsEvent;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Uow;
using static Jalrinix.StandardWork.Exec.Tests.ExecHost;

namespace Jalrinix.StandardWork.Exec.Tests;

public class BackgroundTests : IClassFixture<ExecHost>
{
    /// <summary>
    /// Tenant id passed in every job argument built here.
    /// </summary>
    private static readonly Guid Tenant = Guid.Parse("3a1a0000-0000-0000-0000-0000000000aa");
    private readonly ExecHost _host;

    public BackgroundTests(ExecHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Resolves TJob from a new DI scope and runs it. It then completes the scope's current unit of
    /// work, so the job's changes are committed before the test reads them. The scope is disposed
    /// on return.
    /// </summary>
    private async Task RunAsync<TJob>(Func<TJob, Task> run)
    {
        using var scope = _host.Services.CreateScope();
        await run(scope.ServiceProvider.GetRequiredService<TJob>());
        await scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Current.CompleteAsync();
    }

    [Fact]
    public async Task After_submit_publishes_the_result_with_its_counts()
    {
        var identity = Guid.NewGuid().ToString();
        var id = Guid.Parse((await _host.SubmitAsync(identity))["id"]!.GetValue<string>());
        // Waits first for this submission's status log. The count taken next then already includes
        // any event the submission itself published, and the job's own publication shows up as
        // exactly one more.
        await _host.WaitForLogAsync($"\"WorkResultIdentity\":\"{identity}\",\"WorkExecStatus\"");
        var before = _host.Logs.Count(x => x.Contains("WorkResultEto") && x.Contains(identity));

        await RunAsync<WorkResultAfterSubmitJob>(job => job.ExecuteAsync(new WorkResultAfterSubmitJobArgs { WorkResultId = id, TenantId = Tenant }));

        var published = _host.Logs.Where(x => x.Contains("WorkResultEto") && x.Contains(identity)).ToList();
        Assert.Equal(before + 1, published.Count);
        // The last matching line is the job's event. The default submission has two items at level
        // 0 and one at level 1, which matches NormalItem 2 and AbnormalItem 1.
        Assert.Contains("\"ItemCount\":7,\"NormalItem\":2,\"AbnormalItem\":1,\"MissItem\":4", published[^1]);
    }

    [Fact]
    public async Task Audit_workflow_starts_then_restarts_and_waits_for_audit()
    {
        var identity = Guid.NewGuid().ToString();
        var id = (await _host.SubmitAsync(identity, status: 6))["id"]!.GetValue<string>();
        var client = _host.As();
        // A submission with status 6 is expected to reach status 2 once its workflow has started,
        // and the loop polls the get endpoint until then.
        await _host.WaitForAsync(async () => (await Send(client.GetAsync($"/api/app/work-result/get?resultId={id}")))!["workExecStatus"]!.GetValue<int>() == 2);
        var instance = (await Send(client.GetAsync($"/api/app/work-result/get?resultId={id}")))!["workflowInstanceId"]!.GetValue<string>();
        Assert.Contains(_host.Logs, x => x.StartsWith($"Workflow started: {instance} StandardWork.Audit for {id}"));

        // Running the workflow job again on the same result must log a restart that reuses the
        // instance id recorded at start, not a new instance.
        await RunAsync<WorkResultWorkFlowJobs>(job => job.ExecuteAsync(new WorkResultWorkFlowJobsArgs { WorkResultId = Guid.Parse(id), TenantId = Tenant }));

        Assert.Contains(_host.Logs, x => x.StartsWith($"Workflow restarted: {instance} StandardWork.Audit for {id}"));
        Assert.Equal(instance, (await Send(client.GetAsync($"/api/app/work-result/get?resultId={id}")))!["workflowInstanceId"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_work_without_a_workflow_definition_starts_no_workflow()
    {
        var identity = Guid.NewGuid().ToString();
        var submission = Submission(identity, status: 6);
        var box = DeviceOf(Box, identity);
        // A work id other than WorkId, set on both the submission and its only device, so no
        // workflow definition applies.
        var work = "3a1c0000-0000-0000-0000-000000000002";
        (submission["workId"], box["workId"]) = (work, work);
        submission["deviceResults"] = new JsonArray(box);
        var client = _host.As();
        var id = (await Send(client.PostAsJsonAsync("/api/app/work-result", submission)))!["id"]!.GetValue<string>();

        // The log line tagged with this work id shows the background processing reached the
        // result. Only after it does the unchanged status 6 prove anything.
        await _host.WaitForLogAsync($"[WorkId:{work}]");
        Assert.Equal(6, (await Send(client.GetAsync($"/api/app/work-result/get?resultId={id}")))!["workExecStatus"]!.GetValue<int>());
        Assert.DoesNotContain(_host.Logs, x => x.StartsWith("Workflow") && x.Contains(id));
    }

    [Fact]
    public async Task A_completed_result_sends_the_new_work_result_notification()
    {
        var identity = Guid.NewGuid().ToString();
        var id = (await _host.SubmitAsync(identity))["id"]!.GetValue<string>();
        var notifications = _host.Get<NotificationAppService>().Notifications;
        await _host.WaitForAsync(() => Task.FromResult(notifications.Any(x => x.Body.EntityId == id)));

        var notification = notifications.Single(x => x.Body.EntityId == id);
        Assert.Equal("StandardWork.Exec.NewWorkResult", notification.Body.MessageType);
        Assert.Equal(NotificationType.Todo, notification.NotificationType);
        Assert.Contains($"\"workResultIdentity\":\"{identity}\"", notification.Body.Content);

        // A result submitted with status 5 and pushed through the notification job must yield no
        // notification.
        var returned = (await _host.SubmitAsync(Guid.NewGuid().ToString(), status: 5))["id"]!.GetValue<string>();
        await RunAsync<WorkResultNotificationJob>(job => job.ExecuteAsync(new WorkResultNotificationJobArgs { WorkResultId = Guid.Parse(returned), TenantId = Tenant }));
        Assert.DoesNotContain(notifications, x => x.Body.EntityId == returned);
    }

    [Fact]
    public async Task Device_information_comes_from_equipment_management()
    {
        var provider = _host.Get<IServiceScopeFactory>().CreateScope().ServiceProvider.GetRequiredService<IDeviceProvider>();

        var device = await provider.GetAsync(Guid.Parse(Fan));

        // Fan's code and name come from the device provider, and an unknown id yields null rather
        // than an error.
        Assert.Equal(("FAN-02", "Exhaust fan 2"), (device.DeviceCode, device.DeviceName));
        Assert.Null(await provider.GetAsync(Guid.NewGuid()));
    }
}
