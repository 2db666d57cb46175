/*
 * Alert-profile repository with a read-through cache keyed by Id. GetCacheAsync loads from the
 * database on a miss. UpdateAsync and DeleteAsync evict the entry before saving, so the next
 * lookup reloads the stored row, while inserts go through the base class and leave the cache
 * alone.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Zalvotia.Ics.Ewc.EntityFrameworkCore;

namespace Zalvotia.Ics.Ewc.Clients;

public class EwcClientAlertRepository : EfCoreRepository<EwcDbContext, EwcClientAlert, Guid>, IEwcClientAlertRepository
{
    private readonly IDistributedCache<EwcClientAlert, Guid> _cache;

    public EwcClientAlertRepository(EwcDbContext dbContext, IDistributedCache<EwcClientAlert, Guid> cache) : base(dbContext)
    {
        _cache = cache;
    }

    /// <summary>
    /// An unknown id makes FirstOrDefaultAsync return null rather than throw.
    /// </summary>
    public Task<EwcClientAlert> GetCacheAsync(Guid id) => _cache.GetOrAddAsync(id, () => DbSet.FirstOrDefaultAsync(x => x.Id == id));

    public override async Task<EwcClientAlert> UpdateAsync(EwcClientAlert entity)
    {
        await _cache.RemoveAsync(entity.Id);
        return await base.UpdateAsync(entity);
    }

    public override async Task DeleteAsync(EwcClientAlert entity)
    {
        await _cache.RemoveAsync(entity.Id);
        await base.DeleteAsync(entity);
    }
}
