/*
 * Outcome categories for a device inspection; Exception shares Abnormal's value.
 */
namespace Jalrinix.StandardWork.Exec.DeviceResults;

public enum ResultStatus
{
    Normal = 0,
    Abnormal = 1,
    Exception = Abnormal,
    Miss = 2,
    Other = 3
}
