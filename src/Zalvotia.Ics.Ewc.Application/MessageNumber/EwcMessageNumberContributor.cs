/*
 * Reports how many open alert records belong to known clients, as a message-count entry keyed
 * "Ewc" for the IMessageNumberContributor mechanism. GetInfoAsync first checks the "Ewc.Default"
 * permission. It then collects the device number of every client and counts the alert records
 * whose device is among them and which are not closed.
 */
using Zalvotia.Ics.Ewc.Clients;
using Zalvotia.Ics.Ewc.Records;
using Zalvotia.Ics.MessageNumber;
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.AutoMapper;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.Ewc.MessageNumber
{
    /// <summary>
    /// 消息数量服务
    /// </summary>
    public class EwcMessageNumberContributor : IMessageNumberContributor, ITransientDependency
    {
        private readonly IAuthorizationService AuthorizationService;
        private readonly IEwcRecordAlertRepository _repository;
        private readonly IEwcClientRepository _clientRepository;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="authorizationService"></param>
        public EwcMessageNumberContributor(IAuthorizationService authorizationService, IEwcRecordAlertRepository repository, IEwcClientRepository clientRepository)
        {
            AuthorizationService = authorizationService;
            _repository = repository;
            _clientRepository = clientRepository;
        }

        /// <summary>
        /// 获取消息数量
        /// </summary>
        /// <returns></returns>
        public async Task<MessageNumberInfo> GetInfoAsync()
        {
            // 权限不足
            if (!(await AuthorizationService.IsGrantedAsync("Ewc.Default")))
            {
                // Callers get null rather than a zero count when the permission is denied, so they
                // must handle a missing entry.
                return null;
            }

            var clientList = await _clientRepository.GetListAsync();
            // If there are no clients, this array is empty, no alert matches, and the count is
            // zero.
            string[] deviceNoArr = clientList.Select(x => x.DeviceNo).ToArray();
            // 数量
            var q = await _repository.GetQueryableAsync();
            // An alert is counted only when both filters hold: its device belongs to a client, and
            // it is not yet closed.
            q = q.Where(x => deviceNoArr.Contains(x.DeviceNo))
                .Where(x => !x.IsClosed);

            var count = q.Count();

            var info = new MessageNumberInfo { Key = "Ewc", Name = "扬尘", Count = count };
            return info;
        }

    }
}
