/*
 * Repositories for history readings, current readings and alert records. The current-record
 * repository finds a row by device number. The alert repository keeps a record per client and
 * measure in the distributed cache under a string key, apart from the database, and updates a
 * stored record's end time and peaks through the generic UpdateAsync.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Zalvotia.Ics.Ewc.EntityFrameworkCore;
using Zalvotia.Ics.Ewc.Enum;

namespace Zalvotia.Ics.Ewc.Records;

public class EwcRecordRepository : EfCoreRepository<EwcDbContext, EwcRecord, Guid>, IEwcRecordRepository
{
    public EwcRecordRepository(EwcDbContext dbContext) : base(dbContext)
    {
    }
}

public class EwcCurrentRecordRepository : EfCoreRepository<EwcDbContext, EwcCurrentRecord, Guid>, IEwcCurrentRecordRepository
{
    public EwcCurrentRecordRepository(EwcDbContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// Returns null when no row has the device number.
    /// </summary>
    public Task<EwcCurrentRecord> GetByDeviceNoAsync(string deviceNo) => DbSet.FirstOrDefaultAsync(x => x.DeviceNo == deviceNo);
}

public class EwcRecordAlertRepository : EfCoreRepository<EwcDbContext, EwcRecordAlert, Guid>, IEwcRecordAlertRepository
{
    private readonly IDistributedCache<EwcRecordAlert, string> _cache;

    public EwcRecordAlertRepository(EwcDbContext dbContext, IDistributedCache<EwcRecordAlert, string> cache) : base(dbContext)
    {
        _cache = cache;
    }

    /// <summary>
    /// The key joins the client id and the enum name, for example "&lt;client id&gt;:Noise". A
    /// missing entry gives null, with no fallback to the database.
    /// </summary>
    public Task<EwcRecordAlert> GetCacheAsync(Guid clientId, EwcNodeTypeEnum nodeType) => _cache.GetAsync($"{clientId}:{nodeType}");

    /// <summary>
    /// This repository has no removal method, so SetCacheAsync overwriting the key is the only way
    /// the entry changes.
    /// </summary>
    public Task SetCacheAsync(Guid clientId, EwcNodeTypeEnum nodeType, EwcRecordAlert alert) => _cache.SetAsync($"{clientId}:{nodeType}", alert);

    /// <summary>
    /// Loads by id, throwing EntityNotFoundException when absent, then sets the three fields and
    /// saves; the cached copy under the client and measure key is not changed here.
    /// </summary>
    public async Task<EwcRecordAlert> UpdateAsync(Guid id, DateTime endTime, double maxAlertValue, int maxAlertLevel)
    {
        var alert = await GetAsync(id);
        alert.EndTime = endTime;
        alert.MaxAlertValue = maxAlertValue;
        alert.MaxAlertLevel = maxAlertLevel;
        // The entity argument selects the inherited UpdateAsync(EwcRecordAlert), not this
        // overload.
        return await UpdateAsync(alert);
    }
}
