/*
 * Holds the module's error codes as properties of a singleton, each pairing an Exec-prefixed code
 * with a message; each getter returns the instance created at construction.
 */
using Jalrinix.AbpExtensions.ErrorCodes;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.StandardWork.Exec;

public class ExecErrorDescriber : ISingletonDependency
{
    public ErrorCodeInfo ParamIsNull { get; } = new("Exec:0001", "参数不能为空");
    public ErrorCodeInfo WorkAudit { get; } = new("Exec:0002", "作业结果已审核或未选择作业结果");
    public ErrorCodeInfo WorkNotComplated { get; } = new("Exec:0003", "作业结果未完成，不能审核");
    public ErrorCodeInfo AutoMapIsNull { get; } = new("Exec:0004", "映射对象为空");
    public ErrorCodeInfo CurrentUserNotIsAuditor { get; } = new("Exec:0005", "当前用户不是该作业的审核人");
}
