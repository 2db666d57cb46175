/*
 * Repository contracts for history readings, current readings and alert records. The
 * current-reading contract adds a lookup by device number. The alert contract adds a cache slot
 * per client and measure, plus an update by id of a stored record's end time, peak value and peak
 * level.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Zalvotia.Ics.Ewc.Enum;

namespace Zalvotia.Ics.Ewc.Records;

public interface IEwcRecordRepository : IRepository<EwcRecord, Guid>
{
}

public interface IEwcCurrentRecordRepository : IRepository<EwcCurrentRecord, Guid>
{
    Task<EwcCurrentRecord> GetByDeviceNoAsync(string deviceNo);
}

public interface IEwcRecordAlertRepository : IRepository<EwcRecordAlert, Guid>
{
    Task<EwcRecordAlert> GetCacheAsync(Guid clientId, EwcNodeTypeEnum nodeType);
    Task SetCacheAsync(Guid clientId, EwcNodeTypeEnum nodeType, EwcRecordAlert alert);
    Task<EwcRecordAlert> UpdateAsync(Guid id, DateTime endTime, double maxAlertValue, int maxAlertLevel);
}
