/*
 * Domain aggregate for an asset inspection submission and its per-item details.
 * DeviceInspectDetail owns a collection of InspectItemDetail entities; the constructor builds the
 * root, and AddInspectItemDetail appends items afterwards. Every property has a protected setter,
 * so after construction only the class itself or the persistence layer changes values. Both types
 * take TenantId as a constructor argument, so each child's tenant is passed separately from the
 * root's.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.StandardWork.Exec.DeviceInspectResults;

public class DeviceInspectDetail : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid AssetId { get; protected set; }
    public string AssetName { get; protected set; }
    public string AssetOption { get; protected set; }
    public Guid? AssetOptionGroupId { get; protected set; }
    public Guid? UserId { get; protected set; }
    public DateTime? StartTime { get; protected set; }
    public string CompanionUsersId { get; protected set; }
    public DateTime? FinishTime { get; protected set; }
    public string Remark { get; protected set; }
    public string RemarkImages { get; protected set; }
    public string ForwardTo { get; protected set; }
    /// <summary>
    /// Starts as an empty list, so AddInspectItemDetail works on a newly constructed root.
    /// </summary>
    public ICollection<InspectItemDetail> InspectItemDetails { get; protected set; } = new List<InspectItemDetail>();

    /// <summary>
    /// Parameterless constructor for the persistence layer; it leaves every property at its
    /// default.
    /// </summary>
    protected DeviceInspectDetail()
    {
    }

    public DeviceInspectDetail(Guid id, Guid assetId, string assetName, string assetOption, Guid? assetOptionGroupId, Guid? userId, DateTime? startTime,
        string companionUsersId, DateTime? finishTime, string remark, string remarkImages, string forwardTo, Guid? tenantId) : base(id)
    {
        AssetId = assetId;
        AssetName = assetName;
        AssetOption = assetOption;
        AssetOptionGroupId = assetOptionGroupId;
        UserId = userId;
        StartTime = startTime;
        CompanionUsersId = companionUsersId;
        FinishTime = finishTime;
        Remark = remark;
        RemarkImages = remarkImages;
        ForwardTo = forwardTo;
        TenantId = tenantId;
    }

    /// <summary>
    /// Appends each detail in the given order with no duplicate check, so passing the same list
    /// twice adds its items twice. An empty list changes nothing, and a null list throws when
    /// enumerated.
    /// </summary>
    public void AddInspectItemDetail(List<InspectItemDetail> inspectItemDetails)
    {
        foreach (var detail in inspectItemDetails)
        {
            InspectItemDetails.Add(detail);
        }
    }
}

/// <summary>
/// Child entity of DeviceInspectDetail with no audit fields; the limits, Value and Importance are
/// free strings with no range check here.
/// </summary>
public class InspectItemDetail : Entity<Guid>
{
    public Guid? TenantId { get; protected set; }
    public Guid? AssetId { get; protected set; }
    public Guid InspectItemId { get; protected set; }
    public string InspectItemName { get; protected set; }
    public string UnitName { get; protected set; }
    public string MaxLimit { get; protected set; }
    public string MinLimit { get; protected set; }
    public Guid? InspectGroupResultId { get; protected set; }
    public double? Latitude { get; protected set; }
    public double? Longitude { get; protected set; }
    public string Value { get; protected set; }
    public string Remark { get; protected set; }
    public string RemarkImages { get; protected set; }
    public string ForwardTo { get; protected set; }
    public string Importance { get; protected set; }
    public DateTime? InspectTime { get; protected set; }

    /// <summary>
    /// Public, unlike the root's protected parameterless constructor, so any code can create an
    /// empty instance.
    /// </summary>
    public InspectItemDetail()
    {
    }

    public InspectItemDetail(Guid id, Guid? assetId, Guid inspectItemId, string inspectItemName, string unitName, string maxLimit, string minLimit,
        Guid? inspectGroupResultId, double? latitude, double? longitude, string value, string remark, string remarkImages, string forwardTo,
        string importance, DateTime? inspectTime, Guid? tenantId) : base(id)
    {
        AssetId = assetId;
        InspectItemId = inspectItemId;
        InspectItemName = inspectItemName;
        UnitName = unitName;
        MaxLimit = maxLimit;
        MinLimit = minLimit;
        InspectGroupResultId = inspectGroupResultId;
        Latitude = latitude;
        Longitude = longitude;
        Value = value;
        Remark = remark;
        RemarkImages = remarkImages;
        ForwardTo = forwardTo;
        Importance = importance;
        InspectTime = inspectTime;
        TenantId = tenantId;
    }
}

public interface IDeviceInspectDetailRepository : IRepository<DeviceInspectDetail, Guid>
{
}
