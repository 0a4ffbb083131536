/*
 * Entity Framework Core context that holds the execution result, statistics, audit and push-record
 * sets together with the work-design sets for works, task groups and tasks. Because they share one
 * context, result queries can join or subquery Work and WorkTaskGroup directly. OnModelCreating
 * first applies ABP's base configuration, then the work-design mapping, then the relationships,
 * composite keys and auto-includes for the result entities. The module also resolves this context
 * as IWorkDesignDbContext.
 */
using Jalrinix.StandardWork.Exec.Device;
using Jalrinix.StandardWork.Exec.DeviceInspectResults;
using Jalrinix.StandardWork.Exec.InspectItem;
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.Result;
using Jalrinix.StandardWork.Exec.WorkAudits;
using Jalrinix.StandardWork.Exec.WorkResults;
using Jalrinix.StandardWork.Exec.WorkResultsEvent;
using Jalrinix.StandardWork.WorkDesign;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Jalrinix.StandardWork.WorkDesign.Tasks;
using Jalrinix.StandardWork.WorkDesign.Works;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.StandardWork.Exec.EntityFrameworkCore;

public class ExecDbContext : AbpDbContext<ExecDbContext>, IWorkDesignDbContext
{
    public DbSet<WorkResult> WorkResults { get; set; }
    public DbSet<DeviceInspectResult> DeviceInspectResults { get; set; }
    public DbSet<InspectItemResult> InspectItemResults { get; set; }
    public DbSet<InspectResult> InspectResults { get; set; }
    public DbSet<InspectResultFileToken> InspectResultFileTokens { get; set; }
    public DbSet<InspectItemEventRepairNote> InspectItemEventRepairNotes { get; set; }
    public DbSet<InspectItemResultRecord> InspectItemResultRecords { get; set; }
    public DbSet<DeviceInspectDetail> DeviceInspectDetails { get; set; }
    public DbSet<WorkAudit> WorkAudits { get; set; }
    public DbSet<WorkResultStatistics> WorkResultStatistics { get; set; }
    public DbSet<DeviceResultStatistics> DeviceResultStatistics { get; set; }
    public DbSet<DeviceStatistics> DeviceStatistics { get; set; }
    public DbSet<WorkResultEventPushRecord> WorkResultEventPushRecords { get; set; }
    public DbSet<Work> Works { get; set; }
    public DbSet<WorkTaskGroup> WorkTaskGroups { get; set; }
    public DbSet<WorkTask> WorkTasks { get; set; }

    public ExecDbContext(DbContextOptions<ExecDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.ConfigureWorkDesign();
        builder.Entity<WorkResult>(b =>
        {
            // Work has no inverse collection; Include(x => x.Work) in the repositories relies on
            // this one-way link through WorkId.
            b.HasOne(x => x.Work).WithMany().HasForeignKey(x => x.WorkId);
            b.HasMany(x => x.ExecUsers).WithOne().HasForeignKey(x => x.WorkResultId);
            // AutoInclude loads ExecUsers with every WorkResult query, even without an explicit
            // Include.
            b.Navigation(x => x.ExecUsers).AutoInclude();
        });
        // WorkResultExecUser has no id of its own; the pair (WorkResultId, UserId) is its key, so
        // the same user can be stored only once per work result.
        builder.Entity<WorkResultExecUser>().HasKey(x => new { x.WorkResultId, x.UserId });
        builder.Entity<InspectResult>(b =>
        {
            b.HasMany(x => x.FileTokens).WithOne().HasForeignKey(x => x.InspectResultId);
            b.HasMany(x => x.CopyToUsers).WithOne().HasForeignKey(x => x.InspectResultId);
            // FileTokens and CopyToUsers load with every InspectResult query, including the Notes
            // list built in GetWorkResultDetailsAsync.
            b.Navigation(x => x.FileTokens).AutoInclude();
            b.Navigation(x => x.CopyToUsers).AutoInclude();
        });
        // The composite key allows a file token only once per inspect result; the same token can
        // still appear under different results.
        builder.Entity<InspectResultFileToken>().HasKey(x => new { x.InspectResultId, x.FileToken });
        builder.Entity<InspectResultCopyToUser>().HasKey(x => new { x.InspectResultId, x.UserId });
        builder.Entity<DeviceInspectDetail>(b =>
        {
            // The foreign key is given by name, so EF Core uses a property called
            // DeviceInspectDetailId or creates it as a shadow property if the item type has none.
            b.HasMany(x => x.InspectItemDetails).WithOne().HasForeignKey("DeviceInspectDetailId");
            b.Navigation(x => x.InspectItemDetails).AutoInclude();
        });
        // Result is not mapped, so it is always unset on loaded DeviceResultStatistics; the detail
        // read model carries the device result beside it instead.
        builder.Entity<DeviceResultStatistics>().Ignore(x => x.Result);
    }
}
