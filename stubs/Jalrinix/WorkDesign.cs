// Stand-in for the product's StandardWork.WorkDesign module: works, versions, task groups and tasks, stored in the host's DbContext.
using AutoMapper;
using Jalrinix.StandardWork.WorkDesign.TaskGroups;
using Jalrinix.StandardWork.WorkDesign.Tasks;
using Jalrinix.StandardWork.WorkDesign.Works;
using Jalrinix.StandIn;
using Jalrinix.StandardWork.WorkDesign;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.StandIn
{
    public class StandInWork
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string WorkCode { get; set; }
        public Guid? WorkflowDefinitionId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public List<Guid> Auditors { get; set; } = new();
        public List<WorkDetail> Details { get; set; } = new();
        public List<StandInTaskGroup> TaskGroups { get; set; } = new();
    }

    public class StandInTaskGroup
    {
        public Guid Id { get; set; }
        public string Version { get; set; }
        public Guid DeviceId { get; set; }
        public int SortNum { get; set; }
        public List<WorkTask> Tasks { get; set; } = new();
    }

    public class WorkDesignDataSeeder : Volo.Abp.DependencyInjection.ITransientDependency
    {
        private readonly StandInData _data;
        private readonly IWorkDesignDbContext _dbContext;

        public WorkDesignDataSeeder(StandInData data, IWorkDesignDbContext dbContext)
        {
            _data = data;
            _dbContext = dbContext;
        }

        public async Task SeedAsync()
        {
            if (await _dbContext.Set<Work>().AnyAsync())
            {
                return;
            }

            foreach (var item in _data.Works)
            {
                var work = new Work(item.Id, item.Title, item.WorkCode, item.WorkflowDefinitionId, item.OrganizationUnitId);
                foreach (var detail in item.Details)
                {
                    work.Details.Add(detail);
                }

                foreach (var auditor in item.Auditors)
                {
                    work.Auditors.Add(new WorkAuditor(Guid.NewGuid(), auditor));
                }

                await _dbContext.Set<Work>().AddAsync(work);
                foreach (var group in item.TaskGroups)
                {
                    await _dbContext.Set<WorkTaskGroup>().AddAsync(new WorkTaskGroup(group.Id, item.Id, group.Version, group.DeviceId, group.SortNum));
                    foreach (var task in group.Tasks)
                    {
                        task.TaskGroupId = group.Id;
                        task.DeviceId = group.DeviceId;
                        await _dbContext.Set<WorkTask>().AddAsync(task);
                    }
                }
            }

            await _dbContext.SaveChangesAsync();
        }
    }
}

namespace Jalrinix.StandardWork.WorkDesign
{
    public class WorkDesignApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            Configure<AbpAutoMapperOptions>(options => options.AddMaps<WorkDesignApplicationModule>());
        }
    }

    public class DataErrorDescriber
    {
    }

    public interface IWorkDesignDbContext : IEfCoreDbContext
    {
    }

    public static class WorkDesignModelBuilderExtensions
    {
        public static void ConfigureWorkDesign(this ModelBuilder builder)
        {
            builder.Entity<Work>(b =>
            {
                b.Ignore(x => x.CurrentVersion);
                b.HasMany(x => x.Details).WithOne().HasForeignKey("WorkId");
                b.HasMany(x => x.Auditors).WithOne().HasForeignKey("WorkId");
                b.Navigation(x => x.Details).AutoInclude();
                b.Navigation(x => x.Auditors).AutoInclude();
            });
            builder.Entity<WorkDetail>();
            builder.Entity<WorkAuditor>();
            builder.Entity<WorkTaskGroup>();
            builder.Entity<WorkTask>();
        }
    }

    public class WorkDesignAutoMapperProfile : Profile
    {
        public WorkDesignAutoMapperProfile()
        {
            CreateMap<Work, WorkDto>().ForMember(x => x.Current, x => x.MapFrom(w => w.CurrentVersion));
            CreateMap<WorkDetail, WorkDetailDto>();
            CreateMap<WorkTaskGroup, TaskGroupDto>();
            CreateMap<WorkTask, TaskDto>();
        }
    }
}

namespace Jalrinix.StandardWork.WorkDesign.Works
{
    public enum WorkDetailState
    {
        Draft = 0,
        Activity = 1,
        Usering = Activity,
        History = 2
    }

    public class Work : AggregateRoot<Guid>
    {
        public string Title { get; set; }
        public string WorkCode { get; set; }
        public Guid? WorkflowDefinitionId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public ICollection<WorkDetail> Details { get; set; } = new List<WorkDetail>();
        public ICollection<WorkAuditor> Auditors { get; set; } = new List<WorkAuditor>();

        public WorkDetail CurrentVersion => Details.Where(x => x.State == WorkDetailState.Activity).OrderByDescending(x => x.VersionNumber).FirstOrDefault();

        protected Work()
        {
        }

        public Work(Guid id, string title, string workCode, Guid? workflowDefinitionId, Guid? organizationUnitId) : base(id)
        {
            Title = title;
            WorkCode = workCode;
            WorkflowDefinitionId = workflowDefinitionId;
            OrganizationUnitId = organizationUnitId;
        }
    }

    public class WorkDetail : Entity<Guid>
    {
        public string Version { get; set; }
        public int VersionNumber { get; set; }
        public WorkDetailState State { get; set; }

        [Newtonsoft.Json.JsonConstructor]
        public WorkDetail(Guid id, string version, int versionNumber, WorkDetailState state) : base(id)
        {
            Version = version;
            VersionNumber = versionNumber;
            State = state;
        }
    }

    public class WorkAuditor : Entity<Guid>
    {
        public Guid UserId { get; set; }

        public WorkAuditor(Guid id, Guid userId) : base(id)
        {
            UserId = userId;
        }
    }

    public class WorkDetailDto
    {
        public Guid Id { get; set; }
        public string Version { get; set; }
        public int VersionNumber { get; set; }
        public WorkDetailState State { get; set; }
    }

    public class WorkDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string WorkCode { get; set; }
        public Guid? WorkflowDefinitionId { get; set; }
        public List<WorkDetailDto> Details { get; set; } = new();
        public WorkDetailDto Current { get; set; }
    }

    public interface IWorkRepository : IRepository<Work, Guid>
    {
        Task<int> GetTaskCountAsync(Guid workId);
    }

    public class EfCoreWorkRepository : EfCoreRepository<IWorkDesignDbContext, Work, Guid>, IWorkRepository
    {
        public EfCoreWorkRepository(IDbContextProvider<IWorkDesignDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public async Task<int> GetTaskCountAsync(Guid workId)
        {
            var dbContext = await GetDbContextAsync();
            var version = (await FindAsync(workId))?.CurrentVersion?.Version;
            var groupIds = dbContext.Set<WorkTaskGroup>().Where(x => x.WorkId == workId && x.WorkVersion == version).Select(x => x.Id);
            return await dbContext.Set<WorkTask>().CountAsync(x => groupIds.Contains(x.TaskGroupId));
        }
    }

    public interface IWorkAppService : IApplicationService
    {
        Task<WorkDto> FindAsync(Guid workId, Guid? workflowId);
    }

    public class WorkAppService : ApplicationService, IWorkAppService
    {
        private readonly IWorkRepository _workRepository;

        public WorkAppService(IWorkRepository workRepository)
        {
            _workRepository = workRepository;
        }

        public async Task<WorkDto> FindAsync(Guid workId, Guid? workflowId)
        {
            var work = ObjectMapper.Map<Work, WorkDto>(await _workRepository.FindAsync(workId));
            if (work != null && workflowId.HasValue)
            {
                work.Current = work.Details.FirstOrDefault(x => x.Id == workflowId) ?? work.Current;
            }

            return work;
        }
    }
}

namespace Jalrinix.StandardWork.WorkDesign.TaskGroups
{
    public class WorkTaskGroup : Entity<Guid>
    {
        public Guid WorkId { get; set; }
        public string WorkVersion { get; set; }
        public Guid DeviceId { get; set; }
        public int SortNum { get; set; }

        public WorkTaskGroup(Guid id, Guid workId, string workVersion, Guid deviceId, int sortNum) : base(id)
        {
            WorkId = workId;
            WorkVersion = workVersion;
            DeviceId = deviceId;
            SortNum = sortNum;
        }
    }

    public class TaskGroupDto
    {
        public Guid Id { get; set; }
        public Guid WorkId { get; set; }
        public string WorkVersion { get; set; }
        public Guid DeviceId { get; set; }
        public int SortNum { get; set; }
    }

    public interface IWorkTaskGroupRepository : IRepository<WorkTaskGroup, Guid>
    {
        Task<WorkTaskGroup> FindAsync(Guid workId, string version, Guid deviceId);
        Task<List<WorkTaskGroup>> GetListAsync(Guid workId, string version, int maxResultCount, int skipCount);
    }

    public class EfCoreWorkTaskGroupRepository : EfCoreRepository<IWorkDesignDbContext, WorkTaskGroup, Guid>, IWorkTaskGroupRepository
    {
        public EfCoreWorkTaskGroupRepository(IDbContextProvider<IWorkDesignDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public async Task<WorkTaskGroup> FindAsync(Guid workId, string version, Guid deviceId)
        {
            return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.WorkId == workId && x.WorkVersion == version && x.DeviceId == deviceId);
        }

        public async Task<List<WorkTaskGroup>> GetListAsync(Guid workId, string version, int maxResultCount, int skipCount)
        {
            return await (await GetQueryableAsync()).Where(x => x.WorkId == workId && x.WorkVersion == version)
                .OrderBy(x => x.SortNum).Skip(skipCount).Take(maxResultCount).ToListAsync();
        }
    }
}

namespace Jalrinix.StandardWork.WorkDesign.Tasks
{
    public enum InspectItemBaseType
    {
        General = 0,
        Important = 1,
        patrol = 2
    }

    public class WorkTask : Entity<Guid>
    {
        public Guid TaskGroupId { get; set; }
        public Guid DeviceId { get; set; }
        public Guid InspectItemId { get; set; }
        public string InspectItemName { get; set; }
        public InspectItemBaseType BaseType { get; set; }
        public string DataType { get; set; }
        public bool Realtime { get; set; }
        public int SortNum { get; set; }

        [Newtonsoft.Json.JsonConstructor]
        public WorkTask(Guid id) : base(id)
        {
        }
    }

    public class TaskDto
    {
        public Guid Id { get; set; }
        public Guid TaskGroupId { get; set; }
        public Guid DeviceId { get; set; }
        public Guid InspectItemId { get; set; }
        public string InspectItemName { get; set; }
        public InspectItemBaseType BaseType { get; set; }
        public string DataType { get; set; }
        public bool Realtime { get; set; }
        public int SortNum { get; set; }
    }

    public interface IWorkTaskRepository : IRepository<WorkTask, Guid>
    {
        Task<WorkTask> FindByGroupAsync(Guid groupId, Guid inspectItemId);
        Task<List<WorkTask>> GetListAsync(Guid groupId, Guid deviceId, bool includeDetails, int maxResultCount, int skipCount);
    }

    public class EfCoreWorkTaskRepository : EfCoreRepository<IWorkDesignDbContext, WorkTask, Guid>, IWorkTaskRepository
    {
        public EfCoreWorkTaskRepository(IDbContextProvider<IWorkDesignDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public async Task<WorkTask> FindByGroupAsync(Guid groupId, Guid inspectItemId)
        {
            return await (await GetQueryableAsync()).FirstOrDefaultAsync(x => x.TaskGroupId == groupId && x.InspectItemId == inspectItemId);
        }

        public async Task<List<WorkTask>> GetListAsync(Guid groupId, Guid deviceId, bool includeDetails, int maxResultCount, int skipCount)
        {
            return await (await GetQueryableAsync()).Where(x => x.TaskGroupId == groupId && x.DeviceId == deviceId)
                .OrderBy(x => x.SortNum).Skip(skipCount).Take(maxResultCount).ToListAsync();
        }
    }
}
