/*
 * Declares the AutoMapper conversions between the Ewc entities and their DTOs and event objects.
 * Read maps turn entities into output DTOs or Etos, and write maps copy create or update input
 * onto entities. The module validates these maps at startup, so each destination member must have
 * a matching source member or be ignored here.
 */
using Zalvotia.Ics.Ewc.Clients;
using Zalvotia.Ics.Ewc.Clients.Dtos;
using Zalvotia.Ics.Ewc.Clients.Etos;
using Zalvotia.Ics.Ewc.Datas;
using Zalvotia.Ics.Ewc.Records;
using Zalvotia.Ics.Ewc.Records.Dtos;
using Zalvotia.Ics.Ewc.Records.Etos;
using AutoMapper;

namespace Zalvotia.Ics.Ewc;

public class EwcApplicationAutoMapperProfile : Profile
{
    public EwcApplicationAutoMapperProfile()
    {
        CreateMap<EwcCurrentRecord, EwcCurrentRecordDto>();
        // MemberList.Destination makes validation check every member of EwcCurrentRecord.
        // ServerTime, IsAlert and AlertMessage are ignored, so the mapper leaves them unchanged
        // and the caller has to set them.
        CreateMap<CreateUpdateEwcCurrentRecordDto, EwcCurrentRecord>(MemberList.Destination)
            .ForMember(dest => dest.ServerTime, options => options.Ignore())
            .ForMember(dest => dest.IsAlert, options => options.Ignore())
            .ForMember(dest => dest.AlertMessage, options => options.Ignore());

        // ClientName is left out of the map, so it stays empty unless it is set after mapping.
        CreateMap<EwcRecord, EwcRecordDto>()
            .ForMember(dest => dest.ClientName, options => options.Ignore());
        CreateMap<EwcRecord, EwcRecordEto>()
            .ForMember(dest => dest.ClientName, options => options.Ignore());
        CreateMap<CreateUpdateEwcRecordDto, EwcRecord>(MemberList.Destination);
        // The same current-record input also maps onto EwcRecord and, further down, onto EwcData,
        // so one input type fills three destination types.
        CreateMap<CreateUpdateEwcCurrentRecordDto, EwcRecord>(MemberList.Destination);

        CreateMap<EwcClient, EwcClientDto>()
            .ForMember(dest => dest.AlertName, options => options.Ignore());
        CreateMap<EwcClient, EwcClientEto>()
            .ForMember(dest => dest.AlertName, options => options.Ignore());
        CreateMap<CreateUpdateEwcClientDto, EwcClient>(MemberList.Destination);

        CreateMap<EwcClientAlert, EwcClientAlertDto>();
        CreateMap<CreateUpdateEwcClientAlertDto, EwcClientAlert>(MemberList.Destination);

        CreateMap<EwcRecordAlert, EwcRecordAlertDto>()
            .ForMember(dest => dest.ClientName, options => options.Ignore())
            .ForMember(dest => dest.CloserName, options => options.Ignore());
        CreateMap<EwcRecordAlert, EwcRecordAlertEto>()
            .ForMember(dest => dest.ClientName, options => options.Ignore())
            .ForMember(dest => dest.CloserName, options => options.Ignore());
        CreateMap<CreateUpdateEwcRecordAlertDto, EwcRecordAlert>(MemberList.Destination);
        CreateMap<CreateEwcRecordAlertDto, EwcRecordAlert>(MemberList.Destination);
        CreateMap<UpdateEwcRecordAlertDto, EwcRecordAlert>(MemberList.Destination);

        CreateMap<CreateUpdateEwcCurrentRecordDto, EwcData>(MemberList.Destination);
        // Both ClientName and AlertMessage are ignored, so an EwcRecordDto built from EwcData
        // carries neither.
        CreateMap<EwcData, EwcRecordDto>()
            .ForMember(dest => dest.ClientName, options => options.Ignore())
            .ForMember(dest => dest.AlertMessage, options => options.Ignore());
    }
}
