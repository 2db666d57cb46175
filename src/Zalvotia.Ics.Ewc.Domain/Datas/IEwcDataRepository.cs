/*
 * Reading store where each call passes the client id, because EwcData has no such property; it
 * offers insert, count and paged listing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalvotia.Ics.Ewc.Datas;

public interface IEwcDataRepository
{
    Task InsertAsync(Guid clientId, EwcData data);
    Task<long> CountAsync(Guid clientId, EwcDataQueryInput query);
    Task<List<EwcData>> GetPagedListAsync(Guid clientId, EwcDataQueryInput query, int skipCount, int maxResultCount, string sorting);
}
