/*
 * Client repository with a cache keyed by device number. The lookup and the uniqueness check
 * switch off the multi-tenant filter for their one query, so a device number matches whatever the
 * current tenant is. UpdateAsync and DeleteAsync evict cached entries before saving, and inserts
 * leave the cache alone.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using Zalvotia.Ics.Ewc.EntityFrameworkCore;

namespace Zalvotia.Ics.Ewc.Clients;

public class EwcClientRepository : EfCoreRepository<EwcDbContext, EwcClient, Guid>, IEwcClientRepository
{
    private readonly IDistributedCache<EwcClient, string> _cache;
    private readonly IDataFilter _dataFilter;

    public EwcClientRepository(EwcDbContext dbContext, IDistributedCache<EwcClient, string> cache, IDataFilter dataFilter)
        : base(dbContext)
    {
        _cache = cache;
        _dataFilter = dataFilter;
    }

    // A reading finds its client by device number alone, so the number is unique across tenants.
    public async Task<bool> CheckDeviceNoAsync(Guid id, string deviceNo)
    {
        using (_dataFilter.Disable<IMultiTenant>())
        {
            // The client's own id is excluded, so an update that keeps its number passes. True
            // means no other row uses the number; for example, client X checking number N while
            // client Y holds N gives false.
            return !await DbSet.AnyAsync(x => x.DeviceNo == deviceNo && x.Id != id);
        }
    }

    public Task<EwcClient> GetCacheAsync(string deviceNo) => _cache.GetOrAddAsync(deviceNo, async () =>
    {
        // The using block ends inside the factory, so the filter comes back on right after this
        // one query.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            return await DbSet.FirstOrDefaultAsync(x => x.DeviceNo == deviceNo);
        }
    });

    public override async Task<EwcClient> UpdateAsync(EwcClient entity)
    {
        // OriginalValue is the number as this context loaded it, so a rename evicts both keys:
        // changing A1 to A2 removes the entries for A1 and for A2.
        await _cache.RemoveAsync(DbContext.Entry(entity).Property(x => x.DeviceNo).OriginalValue);
        await _cache.RemoveAsync(entity.DeviceNo);
        return await base.UpdateAsync(entity);
    }

    public override async Task DeleteAsync(EwcClient entity)
    {
        await _cache.RemoveAsync(entity.DeviceNo);
        await base.DeleteAsync(entity);
    }
}
