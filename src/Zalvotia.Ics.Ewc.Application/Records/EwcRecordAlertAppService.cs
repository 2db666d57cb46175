/*
 * Serves alert records read-only as DTOs, and lets a record be marked closed. Paged lists and the
 * unpaged report both pass through GetBaseFilteredQueryAsync for their permission, date, state and
 * device filters. They then pass through MapToGetListOutputDtosAsync, which adds client and closer
 * names. A single-record read adds only the closer name. SetClose writes the four close fields of
 * one record and saves it.
 */
using Zalvotia.Ics.Ewc.Records.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Zalvotia.Ics.Ewc.Records
{
    public class EwcRecordAlertAppService : ReadOnlyAppService<EwcRecordAlert, EwcRecordAlertDto, Guid, EwcRecordAlertPagedAndSortedResultRequestDto>, IEwcRecordAlertAppService
    {
        private readonly IEwcRecordAlertRepository _repository;
        private readonly Clients.IEwcClientRepository _clientRepository;
        private readonly Volo.Abp.Identity.IIdentityUserRepository _userRepository;

        protected override string GetPolicyName { get; set; } = "Ewc.EwcRecordAlert";
        protected override string GetListPolicyName { get; set; } = "Ewc.EwcRecordAlert";

        public EwcRecordAlertAppService(
            IEwcRecordAlertRepository repository,
            Clients.IEwcClientRepository clientRepository,
            Volo.Abp.Identity.IIdentityUserRepository userRepository) : base(repository)
        {
            _repository = repository;
            _clientRepository = clientRepository;
            _userRepository = userRepository;
        }


        protected async override Task<EwcRecordAlertDto> MapToGetOutputDtoAsync(EwcRecordAlert entity)
        {
            var dto = await base.MapToGetOutputDtoAsync(entity);

            // Guid.Empty means no closer has been set, so the user lookup is skipped. Unlike the
            // list mapping, this path never fills ClientName.
            if (dto.Closer != Guid.Empty)
            {
                //获取用户
                var user = await _userRepository.FindAsync(dto.Closer);
                if (user != null)
                {
                    dto.CloserName = user.Name;
                }
            }
            return dto;
        }

        protected override async Task<List<EwcRecordAlertDto>> MapToGetListOutputDtosAsync(List<EwcRecordAlert> entities)
        {
            //获取Elevator.Client

            var clientList = await _clientRepository.GetListAsync();
            // The whole client and user lists are loaded once per call and matched in memory, so
            // the cost follows table size, not page size.
            var userList = await _userRepository.GetListAsync();
            var dtos = entities.Select(entity =>
            {
                return ObjectMapper.Map<EwcRecordAlert, EwcRecordAlertDto>(entity);
            }).ToList();

            foreach (var dto in dtos)
            {
                // If several clients share a DeviceNo, the first one listed supplies the name.
                // With no match, ClientName keeps its mapped value.
                var client = clientList.FirstOrDefault(x => x.DeviceNo == dto.DeviceNo);
                if (client != null)
                {
                    dto.ClientName = client.Name;
                }

                if (dto.Closer != Guid.Empty)
                {
                    var user = userList.FirstOrDefault(x => x.Id == dto.Closer);
                    if (user != null)
                    {
                        dto.CloserName = user.Name;
                    }
                }
            }
            return dtos;
        }


        protected override async Task<IQueryable<EwcRecordAlert>> CreateFilteredQueryAsync(EwcRecordAlertPagedAndSortedResultRequestDto input)
        {
            var query = await _repository.GetQueryableAsync();

            // The base list method pages and sorts this query, so paged lists get the same filters
            // as GetReportListAsync.
            query = await GetBaseFilteredQueryAsync(query, input);

            return query;
        }


        public virtual async Task SetClose(Guid id, bool IsClosed,
            Guid closer, DateTime closeTime, string closeContent)
        {
            // Closing a record needs only the policy used for reading one.
            await CheckPolicyAsync(GetPolicyName);
            // The repository's GetAsync throws if no record has this id, so nothing is updated in
            // that case.
            var record = await _repository.GetAsync(id);
            record.IsClosed = IsClosed;
            record.Closer = closer;
            record.CloseTime = closeTime;
            record.ClosedContent = closeContent;
            await _repository.UpdateAsync(record);
        }

        protected virtual async Task<IQueryable<EwcRecordAlert>> GetBaseFilteredQueryAsync(IQueryable<EwcRecordAlert> query, IEwcRecordAlertRequestDto input)
        {
            var clients = await _clientRepository.GetListAsync();
            var deviceNos = clients.Select(client => client.DeviceNo).ToArray();

            //如果没有查看警情数据的权限,就只显示2000年以前的数据
            if (!await AuthorizationService.IsGrantedAsync("Ewc.EwcRecordAlert.ViewAlert"))
            {
                query = query.Where(x => x.BeginTime < new DateTime(2000, 1, 1));
            }

            // EndDate is widened by one day, so an EndDate of day D admits BeginTime values up to
            // the midnight that starts day D+1, covering all of D. EndTime, by contrast, is an
            // inclusive exact bound. BeginDate and StartTime are both lower bounds, so the later
            // of the two decides.
            query = query.WhereIf(input.BeginDate.HasValue, x => x.BeginTime >= input.BeginDate)
                .WhereIf(input.IsClosed.HasValue, x => x.IsClosed == input.IsClosed)
                .WhereIf(input.EndDate.HasValue, x => x.BeginTime < input.EndDate.Value.AddDays(1))
                .WhereIf(input.StartTime.HasValue, x => x.BeginTime >= input.StartTime)
                .WhereIf(input.EndTime.HasValue, x => x.BeginTime <= input.EndTime);
            // An empty DeviceNo counts as unset. A given DeviceNo is matched directly, even if no
            // client has it.
            if (!string.IsNullOrEmpty(input.DeviceNo))
            {
                query = query.Where(x => x.DeviceNo == input.DeviceNo);
            }
            else
            {
                // With no DeviceNo, only records whose device belongs to some client are kept. If
                // there are no clients, nothing matches.
                query = query.Where(x => deviceNos.Contains(x.DeviceNo));
            }
            return query;
        }
        public virtual async Task<List<EwcRecordAlertDto>> GetReportListAsync(EwcRecordAlertRequestDto input)
        {
            await CheckGetListPolicyAsync();
            var query = await _repository.GetQueryableAsync();
            query = await GetBaseFilteredQueryAsync(query, input);
            // The report returns every matching record, with no paging or sorting.
            var entities = query.ToList();
            return await MapToGetListOutputDtosAsync(entities);
        }

        /// <summary>
        /// 获取警情总数
        /// </summary>
        /// <returns></returns>
        public virtual async Task<int> GetAlertCountAsync()
        {
            var query = await _repository.GetQueryableAsync();
            // This counts every stored alert record, not only those the list filters would return.
            return query.Count();
        }
    }
}
