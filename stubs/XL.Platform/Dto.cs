// Plain stand-in of the absent car-rental server platform: DTOs of its web API, images, vehicle specifications and the strategy hooks.
using System.Data;
using Atis.Aquilon2.Core;
using XL.Base.Calculations;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Dogovors;
using XL.Base.Operations;

namespace XL.Base.WPF.Utils.Annotations
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute { }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto
{
    public class CalculationDto
    {
        public long Id { get; set; }
        public long CategoryId { get; set; }
        public string CategoryTItle { get; set; } = "";
        public double Sum { get; set; }
        public double ToPaymentSum { get; set; }
        public DateTime AccountingDate { get; set; }
        public string CustomValue1 { get; set; } = "";
    }

    public class PaymentDto
    {
        public long CategoryId { get; set; }
        public string CategoryTItle { get; set; } = "";
        public string CustomValue1 { get; set; } = "";
        public long Id { get; set; }
        public double Sum { get; set; }
        public DateTime AccountingDate { get; set; }
    }

    public class OperationDto
    {
        public long OperationId { get; set; }
        public List<CalculationDto> Calculations { get; set; } = new List<CalculationDto>();
        public List<PaymentDto> Payments { get; set; } = new List<PaymentDto>();
    }

    public class ESignOutputDto
    {
        public string SignDate { get; set; } = "";
        public string ContractUrl { get; set; } = "";
    }

    public class ClientDto
    {
        public string ClientIntegrationId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Phone { get; set; } = "";
    }

    public class RequestDto
    {
        public long Id { get; set; }
        public string Number { get; set; } = "";
    }

    public class GetClientsInputDto
    {
        public List<XL.Base.Common.Utils.Exceptions.ClientLegalTypes> ClientTypes { get; set; }
        public string PhoneNumber { get; set; } = "";
        public bool MainPhoneOnly { get; set; }
        public string Inn { get; set; } = "";
    }

    public class GetClientsOutputDto { public List<ClientDto> Clients { get; set; } = new List<ClientDto>(); }
    public class GetClientRequestsOutputDto { public List<RequestDto> Requests { get; set; } = new List<RequestDto>(); }

    public class PayClientCalculationsInputDto
    {
        public string ClientIntegrationId { get; set; } = "";
        public List<long> Calculations { get; set; } = new List<long>();
        public long SourceCode { get; set; }
        public decimal Sum { get; set; }
    }

    public class PayClientCalculationsOutputDto { public long OperationId { get; set; } }

}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params
{
    // Input of the client API: the client is named by its integration id.
    public class BasicClientInputDto
    {
        public string ClientIntegrationId { get; set; } = "";
        public ClientInfo GetDomClient() => XL.Base.WebHelpers.IntegrationApi.JsonRpc.DtoHelpers.ClientIntegrationExtensions.GetDomClient(ClientIntegrationId);
    }

    public class SimpleObjectInputDto : BasicClientInputDto
    {
        public long ObjectId { get; set; }
        public long ObjectDescriptorLong { get; set; }
    }

    public class ESignInfoInputDto : BasicClientInputDto
    {
        public long CompanyId { get; set; }
        public string Documents { get; set; } = "";
        public string ContractVersion { get; set; } = "";
        public string KeyTransport { get; set; } = "";
        public string SignDate { get; set; } = "";
        public string UserSignHash { get; set; } = "";
        public string UserSignKey { get; set; } = "";
    }

}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.DtoHelpers
{
    public static class MoneyDtoExtensions
    {
        public static XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.CalculationDto ToDto(this CalculationInfo c)
            => new XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.CalculationDto { Id = c.ID, CategoryId = c.CategoryId, Sum = c.Sum, ToPaymentSum = c.ToPaymentSum, AccountingDate = c.AccountingDate };
        public static XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.PaymentDto ToDto(this PayTask p)
            => new XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.PaymentDto { Id = p.ID, CategoryId = p.CategoryId, Sum = p.Sum, AccountingDate = p.AccountingDate };
        public static XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.OperationDto ToDto(this Operation o)
            => new XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.OperationDto { OperationId = o.ID, Calculations = o.GetCalculations(null).Select(c => c.ToDto()).ToList(), Payments = o.GetPayments(null).Select(p => p.ToDto()).ToList() };
    }

    public static class ClientIntegrationExtensions
    {
        // The client whose integration code is the given id.
        public static XL.Base.Clients.ClientInfo GetDomClient(this string clientIntegrationId)
            => string.IsNullOrEmpty(clientIntegrationId) ? null : new XL.Base.Clients.ClientItemsFactory().GetAll().FirstOrDefault(c => c.WebUiIntegrationCodeRedundancy == clientIntegrationId);
    }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0
{
    public class ClientsApi
    {
        public JsonRpc.SimpleOutputDto AddRequest(XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params.AddRequestInputDto parameters)
        {
            var request = XL.Base.WebHelpers.Requests.Methods.AddRequest(parameters.InputData, parameters.Comment, XL.Base.Common.BaseObjects.ObjectCreationMethods.api, null, out var error);
            return new JsonRpc.SimpleOutputDto { Id = request.ID, Result = string.IsNullOrEmpty(error), Message = error };
        }
    }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params
{
    public class AddRequestInputDto : BasicClientInputDto
    {
        public XL.Base.WebHelpers.Requests.InputRequest InputData { get; set; } = new XL.Base.WebHelpers.Requests.InputRequest();
        public string Source { get; set; } = "";
        public string Comment { get; set; } = "";
        public long FilialId { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
    }
}

namespace XL.Base.WebHelpers.Requests
{
    public class InputRequest
    {
        public long ClientId { get; set; }
        public string ClientPhone { get; set; } = "";
        public string ClientComment { get; set; } = "";
        public List<string> ExternalImages { get; set; } = new List<string>();
        public int DealTypeId { get; set; }
        public long FilialId { get; set; }
        public string Source { get; set; } = "";
        public string PromoCode { get; set; } = "";
    }

    public static class Methods
    {
        // Adds a request of the deal type asked, with that deal type's sales steps; the plug-in's strategy fills its fields.
        public static XL.Base.Requests.Request AddRequest(InputRequest input, string comment, XL.Base.Common.BaseObjects.ObjectCreationMethods method, IDbTransaction transaction, out string error)
        {
            error = "";
            var request = new XL.Base.Requests.Request { ClientId = input.ClientId, FilialId = input.FilialId, Source = input.Source ?? "", ProposedPromoCode = input.PromoCode ?? "", DealTypeId = input.DealTypeId };
            if (XL.Base.Requests.Config.DealTypesBuffer.TryGetValue(input.DealTypeId, out var dealType)) request.SalesSteps = dealType.SalesSteps.CloneInfo();
            var client = input.ClientId > 0 ? new ClientItemsFactory().GetById(input.ClientId, transaction) : null;
            XL.Base.Strategy.StrategyHelper.Instance.SetRequestFieldsStrategy?.Invoke(request, input, client, transaction);
            new XL.Base.Requests.RequestItemsFactory().Modify(request, transaction);
            return request;
        }
    }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts
{
    public interface IBaseContractDtoItemsFactory
    {
        IEnumerable<BaseContractModuleDto> GetByFilter(Query filter, string moduleId);
        BaseContractModuleDto GetById(Query filter, string moduleId);
    }

    // The view of a contract in the contracts module of the UI.
    public class BaseContractModuleDto : IBaseObject
    {
        public long BaseObjectId { get; set; }
        public string BaseObjectName { get; set; } = "";
        public BaseObjectTypes BaseObjectType { get; set; }
        public long BaseObjectSlave1_Id { get; set; }
        public long BaseObjectSlave2_Id { get; set; }
        public string StringNumber { get; set; } = "";
        public DogovorState State { get; set; }
        public string StateString { get; set; } = "";
        public XL.Base.Dogovors.DogovorFamily Family { get; set; }
        public string FamilyTitle { get; set; } = "";
        public long FilialId { get; set; }
        public XL.Base.Filials.Filial Filial => XL.Base.Filials.FilialsFactory.GetFilialByIdFromBuffer(FilialId);
        public long CompanyId { get; set; }
        public string CompanyName { get; set; } = "";
        public long ClientId { get; set; }
        public string ClientFIO { get; set; } = "";
        public double ClientBalance { get; set; }
        public string ClientCardNumber { get; set; } = "";
        public long CountClientCountracts { get; set; }
        public string MainPhone { get; set; } = "";
        public DateTime CreationDate { get; set; }
        public DateTime LastModification { get; set; }
        public DateTime StartContractDateTime { get; set; }
        public DateTime FeedBackReminderTime { get; set; }
        public long ParentContractId { get; set; }
        public List<long> ParentContractsIds { get; set; } = new List<long>();
        public long AccountsReceivableId { get; set; }
        public string Annotation { get; set; } = "";
        public string LastEventTapeCommentString { get; set; } = "";
        public XL.Base.Auto.EventComment LastEventTapeComment { get; set; }
        public decimal TotalBalanceSumSt { get; set; }
        public string CustomCode1 { get; set; } = "";
        public string CustomCode2 { get; set; } = "";
        public string CustomAttribute1 { get; set; } = "";
        public string CustomAttribute2 { get; set; } = "";
        public string CustomAttribute3 { get; set; } = "";
        public string CustomAttribute4 { get; set; } = "";
        public string CustomAttribute5 { get; set; } = "";
        public string CustomAttribute6 { get; set; } = "";
        public string CustomAttribute7 { get; set; } = "";
        public string CustomAttribute8 { get; set; } = "";
        public string CustomAttribute9 { get; set; } = "";
        public string CustomAttribute10 { get; set; } = "";
        public List<XL.Base.Flags.FlagInfo> Flags { get; set; } = new List<XL.Base.Flags.FlagInfo>();
        public List<XL.Base.BusinessTasks.BusinessTaskInfo> TasksInfo { get; set; } = new List<XL.Base.BusinessTasks.BusinessTaskInfo>();
        public virtual string AutoComplitString => StringNumber;
    }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V500.Dto
{
    public class DictValueDTO
    {
        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string ShortTitle { get; set; } = "";
        public string ResourceUrl { get; set; } = "";
    }
}

namespace XL.Images.Dom
{
    public class XImagesContainer
    {
        public string ObjectId { get; set; } = "";
        public string ObjectType { get; set; } = "";
        public List<A2.Libs.XImage> Images { get; set; } = new List<A2.Libs.XImage>();
    }
}

namespace XL.Spec.Classes
{
    public class SpecItem
    {
        public long id { get; set; }
        public string title { get; set; } = "";
        public bool IsEmpty => string.IsNullOrEmpty(title);
    }

    public class ModificationSpec
    {
        public string Engine { get; set; } = "";
        public string PowerLS { get; set; } = "";
        public string Transmission { get; set; } = "";
        public string V3 { get; set; } = "";
    }

    // Make, model and modification of a vehicle.
    public class ModificationInfo
    {
        public SpecItem Marka { get; set; }
        public SpecItem Model { get; set; }
        public ModificationSpec Modification { get; set; }
        public ModificationSpec ModificationFilterValue { get; set; }
        public string FrendlyName { get; set; } = "";
        public string Complectation { get; set; } = "";
        public string BodyType { get; set; } = "";
        public string Color { get; set; } = "";
        public string Engine { get; set; } = "";
        public string Privod { get; set; } = "";
        public string Transmission { get; set; } = "";
        public string PowerLS { get; set; } = "";
        public string V3 { get; set; } = "";
        public int PowerLsValue { get; set; }
        public string MarkaModelString => $"{Marka?.title} {Model?.title}".Trim();
        public string Title => string.IsNullOrEmpty(FrendlyName) ? MarkaModelString : FrendlyName;
    }
}

namespace XL.Base.Strategy
{
    public delegate string CreatePaymentDocumentsDelegate(long userId, string userName, Operation operation, ClientInfo client, IBaseObject paymentContext, bool forceCreateCashPointDocument = false, bool updateData = false, IDbTransaction transaction = null);

    // The hooks through which a plug-in changes the platform's behaviour; the platform calls them where set.
    public class StrategyHelper
    {
        public static StrategyHelper Instance { get; } = new StrategyHelper();
        public Func<XL.Base.Clients.ClientInfo, IDbTransaction, List<XL.Base.Common.BaseObjects.Contracts.IBaseObject>> PhoneCallBindingStrategyByCollections { get; set; }
        public Func<ClientInfo, XL.Base.Contacts.ClientLoyaltyStatusTypes> ContractsClientLoyaltyStatusStrategy { get; set; }
        public Func<IDbTransaction, long, long> ClientContractsCountRecalcStrategy { get; set; }
        public Func<string, BaseDogovor, ClientInfo, bool, IDbTransaction, string> RenderCustomSmsText { get; set; }
        public Func<long, bool, string, SortModes?, IDbTransaction, List<BaseDogovor>> GetActualClientsContractsStrategy { get; set; }
        public Func<List<BaseDogovor>, List<BaseDogovor>> GetDefoltContractsContractsStrategy { get; set; }
        public Func<long, bool, string, SortModes?, IDbTransaction, List<BaseDogovor>> GetActualClientsContractsForRecalcBalanceStrategy { get; set; }
        public Func<string, List<BD.Fields.Field>> GetDictionaryAdditionalFields { get; set; }
        public Func<XL.Base.Analytics.IGlobalVars> GetNewGlobalVarsObject { get; set; }
        public Func<long, bool, string, SortModes?, List<XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts.BaseContractModuleDto>> GetActualClientsContractsDtoStrategy { get; set; }
        public Func<long, bool, string, SortModes?, Query> GetFilterForActualClientContractsDtoStrategy { get; set; }
        public Func<long, XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts.BaseContractModuleDto> GetContractsDtoById { get; set; }
        public Action<ClientInfo> AfterClientManualUpdateStrategy { get; set; }
        public Func<List<CalculationInfo>, CalculationInfo> GetOverPaymentCalculationInfo { get; set; }
        public Action<XL.Base.BusinessTasks.BusinessTask, IBaseObject, IBaseObject, IDbTransaction> BusinessTaskUpdateReaction { get; set; }
        public CreatePaymentDocumentsDelegate CreatePaymentDocumentsStrategy { get; set; }
        public Func<CommonMetadata, IDbTransaction, List<CalculationInfo>> CreateCalculationAfterPayment { get; set; }
        public Func<string, long, IDbTransaction, bool> IsAviableSecondaryObjectForPayment { get; set; }
        public Action<IBaseObject, List<IBaseObject>, DateTime, IDbTransaction> UpdatePaymentStatisticStrategy { get; set; }
        public Action<XL.Base.Requests.Request, List<BD.Fields.Field>, IDbTransaction> RequestUpdateStrategy { get; set; }
        public Action<long, decimal, decimal, IDbTransaction> RecalcClientBalanceStrategy { get; set; }
        public Action<XL.Base.Requests.Request, XL.Base.WebHelpers.Requests.InputRequest, ClientInfo, IDbTransaction> SetRequestFieldsStrategy { get; set; }
        public Action<Operation, List<PayTask>, List<CalculationInfo>, IDbTransaction> SetCustomMoneyObjectsParams { get; set; }
        public Func<string, long, ClientInfo, string> AppendUnionClientCmdText { get; set; }
        public Action InitCustomWebApi { get; set; }
        public Action InitCustomValidationProcessors { get; set; }
        public Func<XL.Base.BusinessTasks.BusinessTask, XL.Base.BusinessTasks.IBusinessTask, XL.Base.BusinessTasks.IBusinessTask, string> InitCustomStringFromTask { get; set; }
        public Func<IEnumerable<BaseDogovor>, IEnumerable<XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts.BaseContractModuleDto>> GetContractsDtoForSearch { get; set; }
        public Func<string, ContractItemsFactory> GetContractsItemsFactoryByModuleId { get; set; }
    }
}
