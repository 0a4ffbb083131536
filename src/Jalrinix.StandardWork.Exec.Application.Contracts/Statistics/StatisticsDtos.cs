/*
 * Request shape for work statistics with an optional result identity and time window, plus a
 * service contract that declares no members.
 */
using Volo.Abp.Application.Services;

namespace Jalrinix.StandardWork.Exec.Statistics.Dtos
{
    public class WorkStatisticRequestDto
    {
        public Guid? WorkResultIdentity { get; set; }
        public DateTime? Begin { get; set; }
        public DateTime? End { get; set; }
    }
}

namespace Jalrinix.StandardWork.Exec.Statistics
{
    public interface IWorkResultStatisticAppService : IApplicationService
    {
    }
}
