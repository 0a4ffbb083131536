/*
 * Read models that pair a WorkResult with its WorkResultStatistics; the detail variant also
 * carries per-device results and the InspectResult notes. They hold data only.
 */
using Jalrinix.StandardWork.Exec.InspectResults;
using Jalrinix.StandardWork.Exec.Result;

namespace Jalrinix.StandardWork.Exec.WorkResults;

public class WorkResultWithStatistic
{
    public WorkResult Result { get; set; }
    public WorkResultStatistics Statistics { get; set; }
}

public class WorkResultWithDetails
{
    public WorkResult Result { get; set; }
    public WorkResultStatistics Statistics { get; set; }
    public List<DeviceResultWithDetails> DeviceResults { get; set; } = new();
    public List<InspectResult> Notes { get; set; } = new();
}
