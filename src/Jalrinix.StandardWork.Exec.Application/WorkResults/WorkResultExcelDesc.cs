/*
 * Defines the Excel export of work results as five columns yielded in order, so column order
 * follows the yield order. The title column reads Work?.Title, so a null Work gives a null value
 * rather than an exception.
 */
using Jalrinix.AbpExtensions.EpPlus;

namespace Jalrinix.StandardWork.Exec.WorkResults;

public class WorkResultExcelDesc : ExcelDesc<WorkResultDto>
{
    public override IEnumerable<ExcelColumn<WorkResultDto>> GetColumns()
    {
        yield return new ExcelColumn<WorkResultDto>("编号", x => x.Code);
        yield return new ExcelColumn<WorkResultDto>("作业名称", x => x.Work?.Title);
        yield return new ExcelColumn<WorkResultDto>("开始时间", x => x.StartTime);
        yield return new ExcelColumn<WorkResultDto>("结束时间", x => x.EndTime);
        yield return new ExcelColumn<WorkResultDto>("状态", x => x.WorkExecStatus);
    }
}
