/*
 * Serves the client-facing calls of an integration API: rent price previews, rent and verification
 * requests, reservations, contracts and their extension, fines and acts. Most methods first turn
 * the caller's integration id into a domain client with GetDomClient, load the requested object
 * through a factory, check that its client matches, and map it to a DTO. Pricing always goes
 * through RentCalculator.Calculate with a CreateRentContractInfo. AddRentRequest and
 * CalculateContractExtend build that input themselves, and ContractExtend reuses
 * CalculateContractExtend before it writes. Write paths (AddRentRequest, ContractExtend) run their
 * database work inside TransactionHelper.InTransaction and pass its transaction to every factory
 * and processor call they make.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using A2.Libs;
using Atis.Aquilon2.Core;
using BD.Fields;
using Newtonsoft.Json;
using MELVANOR.Common.Acts;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Processor;
using MELVANOR.Common.Dogs;
using MELVANOR.Common.IntegrationApi.V0.Dto;
using MELVANOR.Common.IntegrationApi.V0.Dto.DtoHelpers;
using MELVANOR.Common.IntegrationApi.V0.Dto.Helpers;
using MELVANOR.Common.Money;
using MELVANOR.Common.Tarifs;
using XL.Base.AddServices;
using XL.Base.Classes;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils.Enumerable;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Json;
using XL.Base.Dictionaries;
using XL.Base.Geovisor;
using XL.Base.Operations;
using XL.Base.Payments;
using XL.Base.Requests;
using XL.Base.Services.VehicleFinesServices.Shtrafovnet.Dto;
using XL.Base.Strategy;
using XL.Base.UserLogs;
using XL.Base.VehicleFines;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.DtoHelpers;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0;

using JsonProcParams = XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params;
using JsonRpc = XL.Base.WebHelpers.IntegrationApi.JsonRpc;

namespace MELVANOR.Common.IntegrationApi.V0
{
    /// <summary>
    /// Has no fields, so calls share no state except what the factories, config buffers and
    /// processors they call keep.
    /// </summary>
    public class XPClientApi
    {
        /// <summary>
        /// Prices a rent without saving anything: it checks the input, picks the car's tariff,
        /// applies client and car discounts (with an optional promo code), and copies the
        /// calculator result into a DTO.
        /// </summary>
        public RentCalculatorResultDTO CalcRentContract(Dto.Params.CalcRentContractInputDto parameters)
        {
            // Zero or negative ids and unset times are rejected before any lookup, so the
            // factories never see empty input.
            if (parameters.AutoId <= 0)
                throw new Exception("не указан код автомобиля");

            if (parameters.RentFilialFrom <= 0)
                throw new Exception("не указан филиал передачи автомобиля");

            // DateTime2.MinSystemDate marks a time the caller never set; any other value, even one
            // far in the past, passes.
            if (parameters.RentFromTime == DateTime2.MinSystemDate)
                throw new Exception("не задано время начала аренды");

            if (parameters.RentToTime == DateTime2.MinSystemDate)
                throw new Exception("не задано время завершения аренды");

            ClientInfo client = null;

            // The client is optional here; a missing or empty ClientIntegrationId leaves client
            // null and the price is computed without client data.
            if (!string.IsNullOrEmpty(parameters.ClientIntegrationId))
                client = parameters.GetDomClient();

            // A promo code is checked against a client, so a promo with no resolved client is an
            // error rather than being silently ignored.
            if (client == null && !string.IsNullOrEmpty(parameters.PromoString))
                throw new Exception("Невозможно применить промокод, так как не задан или не найден клиент");

            var carInfo = new XL.Base.Auto.VehicleItemsFactory().GetById(parameters.AutoId) as MELVANOR.Common.Auto.XPAuto;

            // TarifId 0 matches the first tariff in the car's list, in list order; any other value
            // must equal a TarifId. Example: tariffs [12, 15] with TarifId 0 gives 12, with 15
            // gives 15, with 20 throws.
            var tarifInfo = carInfo.Tarifs.FirstOrDefault(x => parameters.TarifId == 0 || x.TarifId == parameters.TarifId) as TarifInfo ?? throw new Exception($"для авто с кодом {carInfo.ItemID} не найден тариф с кодом {parameters.TarifId}");

            // Incoming times are converted to local time before pricing; ToRentRequestDto converts
            // stored times back with ToUniversalTime.
            var dateStart = parameters.RentFromTime.ToLocalTime();
            var dateFinish = parameters.RentToTime.ToLocalTime();

            // No add-on services are priced here. Without a client the base client discount is 0.
            // The auto discount call gets -1 in the slot where AddRentRequest passes the saved
            // request's id, since no request exists yet.
            var calcResult = RentCalculator.Calculate(new CreateRentContractInfo
            {
                DateFrom = dateStart,
                DateTo = dateFinish,
                Tarif = tarifInfo,
                AddServices = new List<ServicePriceItem>(),
                ClientDiscount = PromoCodeHelper.GetClientDiscountWithPromocode(parameters.PromoString, client?.Discount ?? 0, client, true, true),
                AutoDiscountPercent = PromoCodeHelper.GetAutoDiscountWithPromocode(parameters.PromoString, Convert.ToDouble(carInfo.Discount), client, -1, true, true),
                FilialFromId = parameters.RentFilialFrom
            });

            // Field names are renamed on the way out: the calculator's ...Summ fields become
            // ...Sum, and DogovorSumm becomes ContractSum.
            return new RentCalculatorResultDTO
            {
                AddServicesSum = calcResult.AddServicesSumm,
                AutoDiscount = calcResult.AutoDiscount,
                BasePrice = calcResult.BasePrice,
                ClientDiscount = calcResult.ClientDiscount,
                CurrentPrice = calcResult.CurrentPrice,
                CurrentPriceWithDiscount = calcResult.CurrentPriceWithDiscount,
                DayHoursePart = calcResult.DayHoursePart,
                DaylyMilleageLimit = calcResult.DaylyMilleageLimit,
                DiscountPercent = calcResult.DiscountPercent,
                DiscountSum = calcResult.DiscountSumm,
                ContractSum = calcResult.DogovorSumm,
                EstimatedDaysCount = calcResult.EstimatedDaysCount,
                IsCustomBasePrice = calcResult.IsCustomBasePrice,
                IsCustomCurrentPrice = calcResult.IsCustomCurrentPrice,
                IsUpperMilleageLimit = calcResult.IsUpperMilleageLimit,
                MilleageLimit = calcResult.MilleageLimit,
                ServicesList = calcResult.ServicesList,
                TarifDiscount = calcResult.TarifDiscount,
                TarifValue = calcResult.TarifValue.Clone(),
                TotalSum = calcResult.TotalSumm
            };
        }
        /// <summary>
        /// Returns one rent request, but only when it belongs to the caller's client; an unknown
        /// client, an unknown request or another client's request each throws a different
        /// exception.
        /// </summary>
        public RentRequestInfoOutputDto GetRentRequestInfo(JsonProcParams.SimpleObjectInputDto parameters)
        {
            if (parameters.ObjectId <= 0)
                throw new Exception("не задан код заявки");

            var domClient = parameters?.ClientIntegrationId.GetDomClient();

            if (domClient == null)
                throw new Exception("клиент с указанным кодом не найден");

            var request = new RequestItemsFactory().GetById(parameters.ObjectId);

            if (request == null)
                throw new Exception("заявка с указанным кодом не найдена");

            // Loads the request's big-data part before ToRentRequestDto reads its sales steps;
            // RequestsToDto keeps the same order, passing a preloaded dictionary instead.
            request.InitBigDataItem();

            // The ownership check runs only after loading, because ClientId comes from the loaded
            // request.
            if (request.ClientId != domClient.ID)
                throw new Exception("указанная заявка не принадлежит текущему клиенту");

            return ToRentRequestDto(request);
        }

        /// <summary>
        /// Builds the DTO from three sources: the request's own fields, every ReservedJson field in
        /// its sales steps, and the first ContractSimpleInfo field. Any missing or wrongly typed
        /// object throws; RequestsToDto catches those throws and drops that request.
        /// </summary>
        private RentRequestInfoOutputDto ToRentRequestDto(Request request)
        {
            var stepsSales = request.GetSalesSteps();

            // At least one reserve field is required, even if none of them holds a positive
            // ReservedId.
            var reservedFields = stepsSales.GetFieldsByComplexFieldType(typeof(ReservedJson));

            if (reservedFields == null || reservedFields.Count == 0)
                throw new Exception("в заявке отсутствует тип объекта резерва");

            var result = new RentRequestInfoOutputDto()
            {
                Id = request.RequestId,
                Number = request.RequestStringNumber,
                CreationDate = request.CreationDate > DateTime2.MinSystemDate ? request.CreationDate.ToUniversalTime() : (DateTime?)null,
                Service = request.DealTypeTitleSt,
                ApprovalStatus = string.IsNullOrEmpty(request.AggregatedSecurityStatusString) ? "Неизвестно" : request.AggregatedSecurityStatusString,
                RejectStatus = request.RefuseState,
                RequestState = request.State,
                RequestWorkingState = request.WorkingState,
                DealProfit = request.DealProfit,
                DealSum = request.DealSum,
                ContractIds = new List<long>(),
            };

            // Each reserve field must restore to a ReservedJson, or the whole conversion fails.
            // Only positive ids are collected, so a field with ReservedId 0 adds nothing, and
            // ContractIds can stay empty.
            foreach (var fld in reservedFields)
            {
                var item = fld.GetCompexObject(true);

                if (item == null)
                    throw new Exception("не удалось восстановить объект резерва из заявки");

                if (!(item is ReservedJson))
                    throw new Exception("восстановленный объект резерва из заявки не принадлежит типу ReservedJson");

                var reserved = item as ReservedJson;

                if (reserved.ReservedId > 0)
                    result.ContractIds.Add(reserved.ReservedId);
            }

            // When several ContractSimpleInfo fields exist, only the first one is read.
            var contractSimpleInfoLists = stepsSales.GetFieldsByComplexFieldType(typeof(ContractSimpleInfo));
            if (contractSimpleInfoLists.Count == 0)
                throw new Exception("для выбранного типа заявки не найден объект описания аренды (ContractSimpleInfo)");

            var contractInfoField = contractSimpleInfoLists[0];

            if (contractInfoField.ComplexValue == null)
                throw new Exception("комплексное значение поля описания аренды NULL");

            var contractInfo = contractInfoField.ComplexValue as ContractSimpleInfo;

            if (contractInfo == null)
                throw new Exception(
                    $"комплексное значение поля описания аренды имеет некоректный тип, ожидалось: ContractSimpleInfo, имеем: {contractInfoField.ComplexValue.GetType().Name}");

            result.DeliveryAddress = contractInfo.DeliveryAddress?.ToDto();
            result.ReturnAddress = contractInfo.ReturnAddress?.ToDto();
            result.RentSum = contractInfo.ContractSum;
            result.ClientRentDiscount = contractInfo.ClientDiscountWithPromo;
            result.RentDiscount = contractInfo.DiscountWithPromo;
            result.CurrentPrice = contractInfo.CurrentPrice;

            // A non-zero CustomCurrentPrice overrides the calculated price. Example: CurrentPrice
            // 3000 with CustomCurrentPrice 2500 returns 2500; with CustomCurrentPrice 0 it returns
            // 3000.
            if (contractInfo.CustomCurrentPrice != 0)
                result.CurrentPrice = contractInfo.CustomCurrentPrice;

            result.BasePrice = contractInfo.BasePrice;
            // -1 marks a request with no car attached.
            result.AutoId = (contractInfo.Auto?.AutoId ?? -1);
            result.RentFromTime = contractInfo.DateFrom.ToUniversalTime();
            result.RentToTime = contractInfo.DateTo.ToUniversalTime();
            result.ServicesList = contractInfo.OpenedServicesList;
            result.FilialId = request.FilialId;

            var defTerrStr = "";

            // Territory titles are joined with ", " and no leading separator. Example: values "A",
            // "B", "C" give "A, B, C"; a null or empty dictionary leaves the empty string.
            if (contractInfo.UsingTerritoryDict != null)
                defTerrStr = contractInfo.UsingTerritoryDict.Values.Aggregate(defTerrStr, (current, territory) => current + (string.IsNullOrEmpty(current) ? territory : string.Format(", {0}", territory)));

            result.AllowedLocation = defTerrStr;

            return result;
        }

        /// <summary>
        /// Looks requests up by id only. Unlike the other request readers, it resolves no client
        /// and checks no ownership.
        /// </summary>
        public List<RentRequestInfoOutputDto> GetRentRequestsByIds(JsonRpc.SimpleIdsInputDto parameters)
        {
            if (parameters.LongParamIds == null)
                throw new Exception("массив кодов не указан");

            var requests = new RequestItemsFactory().GetRequestsListByIds(parameters.LongParamIds);

            return RequestsToDto(requests);
        }

        /// <summary>
        /// A negative deal type id is rejected, but 0 passes. Requests are filtered by client, that
        /// one deal type and the given states, and sorted descending on the default
        /// RequestsOrderColumns value.
        /// </summary>
        public List<RentRequestInfoOutputDto> GetRentRequests(Dto.Params.GetRentRequestInputDto parameters)
        {
            if (parameters.RentRequestDealTypeId < 0)
                throw new Exception("не задан код типа услуги на аренду ТС");

            var client = parameters.GetDomClient();

            var requests = new RequestItemsFactory().GetClientRequests(client.ID, new List<long>() { parameters.RentRequestDealTypeId }, parameters.States, parameters.WorkingStates, default(RequestsOrderColumns), SortModes.Descending);

            return RequestsToDto(requests);
        }
        /// <summary>
        /// Converts a batch of requests while loading all their big-data rows in one factory call
        /// instead of one per request. A request whose conversion throws is left out, so the result
        /// can be shorter than the input; the surviving items keep input order.
        /// </summary>
        private List<RentRequestInfoOutputDto> RequestsToDto(List<Request> requests)
        {
            var list = new List<RentRequestInfoOutputDto>();

            var big = new RequestBigDataFactory().GetByIds(requests.Select(x => x.BigDataId).ToList());
            // If the factory returns null, dic stays null and is passed on as is to
            // InitBigDataItem.
            var dic = big?.ToDictionary(x => x.Id);
            
            foreach (var request in requests)
            {
                request.InitBigDataItem(null, dic);

                RentRequestInfoOutputDto dto = null;                
                // The exception comes back through the out parameter instead of being thrown, so
                // one broken request doesn't fail the whole list.
                ExceptionsEater.TryCallDefault(() => dto = ToRentRequestDto(request), out Exception exception);
                if (exception == null)
                {
                    list.Add(dto);
                }
            }
            return list;
        }

        /// <summary>
        /// Creates a rent request and, if CreateContract is set, a rental contract for it, all in
        /// one transaction. It returns the request id in LongParamValue and, when a contract is
        /// made, its id in LongParamValue2.
        /// </summary>
        public JsonRpc.SimpleOutputDto AddRentRequest(Dto.Params.AddRentRequestInputDto parameters)
        {
            // Same input checks as CalcRentContract; they run before the transaction opens.
            if (parameters.AutoId <= 0)
                throw new Exception("не указан код автомобиля");

            if (parameters.RentFilialFrom <= 0)
                throw new Exception("не указан филиал передачи автомобиля");

            if (parameters.RentFromTime == DateTime2.MinSystemDate)
                throw new Exception("не задано время начала аренды");

            if (parameters.RentToTime == DateTime2.MinSystemDate)
                throw new Exception("не задано время завершения аренды");


            ClientInfo client = null;

            // The client is optional: with no integration id, the request is created from the
            // phone number alone.
            if (!string.IsNullOrEmpty(parameters.ClientIntegrationId))
                client = parameters.GetDomClient();

            var addParameters = new JsonProcParams.AddRequestInputDto
            {
                ClientIntegrationId = parameters.ClientIntegrationId,
                InputData = new XL.Base.WebHelpers.Requests.InputRequest()
            };

            // For a known client, the main clearing number wins; if it is empty, the first phone's
            // clearing number is used, which can still be null.
            if (client != null)
            {
                addParameters.InputData.ClientId = client.ID;

                if (!string.IsNullOrEmpty(client.Phones?.MainClearingNumber))
                    addParameters.InputData.ClientPhone = client.Phones?.MainClearingNumber;
                else
                    addParameters.InputData.ClientPhone = client.Phones?.FirstPhone?.ClearingPhone;
            }
            else
                addParameters.InputData.ClientPhone = parameters.ClientPhone;

            addParameters.InputData.ExternalImages = parameters.DocumentsUrls;
            // Convert.ToInt32 throws if the deal type id can't be represented as an int.
            addParameters.InputData.DealTypeId = Convert.ToInt32(parameters.RequestDealTypeId);
            addParameters.InputData.FilialId = parameters.RequestFilialId;
            addParameters.InputData.Source = parameters.RequestSource;
            addParameters.InputData.ClientComment = parameters.ClientComment;
            addParameters.InputData.PromoCode = parameters.PromoCode;

            var result = new JsonRpc.SimpleOutputDto();

            // Everything below, from creating the request to updating the contract, passes the
            // same transaction t to each factory and processor call.
            TransactionHelper.InTransaction(t =>
            {
                string exceptionMessage;

                // AddRequest reports failure in two ways, through exceptionMessage and through a
                // null result, so both are checked.
                var modifyRequest = XL.Base.WebHelpers.Requests.Methods
                    .AddRequest(addParameters.InputData, "", ObjectCreationMethods.api, t, out exceptionMessage);

                if (!string.IsNullOrEmpty(exceptionMessage))
                    throw new Exception($"ошибка добавления заявки: {exceptionMessage}");

                if (modifyRequest == null)
                    throw new Exception("ошибка добавления заявки, результирующий объект NULL");

                result.LongParamValue = modifyRequest.ItemID;

                // When no client was given, the newly created request must already carry a client
                // id. It is read back in the same transaction because the contract code below
                // needs client data.
                if (client == null)
                {
                    client = new ClientItemsFactory().GetById(modifyRequest.ClientId, t);

                    if (client == null)
                        throw new Exception("не удалось получить клиента из базы данных по указанному ID");
                }

                var fieldContractInfos = modifyRequest.GetSalesSteps(t);

                // As in ToRentRequestDto, the deal type must define a ContractSimpleInfo field,
                // and only the first one is filled.
                var contractSimpleInfoLists = fieldContractInfos.GetFieldsByComplexFieldType(typeof(ContractSimpleInfo));
                if (contractSimpleInfoLists.Count == 0)
                    throw new Exception("для выбранного типа заявки не найден объект описания аренды (ContractSimpleInfo)");

                var contractInfoField = contractSimpleInfoLists[0];

                if (contractInfoField.ComplexValue == null)
                    throw new Exception("комплексное значение поля описания аренды NULL");

                var contractInfo = contractInfoField.ComplexValue as ContractSimpleInfo;

                if (contractInfo == null)
                    throw new Exception(
                        $"комплексное значение поля описания аренды имеет некоректный тип, ожидалось: ContractSimpleInfo, имеем: {contractInfoField.ComplexValue.GetType().Name}");

                var carInfo = (new XL.Base.Auto.VehicleItemsFactory().GetById(parameters.AutoId, t) as MELVANOR.Common.Auto.XPAuto);

                // The car object is wrapped in a fresh AutoField, which replaces any auto value
                // the field already held.
                contractInfo.Auto = new AutoField
                {
                    AutoInfo = carInfo
                };

                TarifInfo tarifInfo;

                // Same tariff rule as CalcRentContract: TarifId 0 takes the car's first tariff.
                if (parameters.TarifId == 0)
                    tarifInfo = carInfo.Tarifs.FirstOrDefault() as TarifInfo;
                else
                    tarifInfo = carInfo.Tarifs.FirstOrDefault(x => x.TarifId == parameters.TarifId) as TarifInfo;

                if (tarifInfo == null)
                    throw new Exception($"для авто с кодом {carInfo.ItemID} не найден тариф с кодом {parameters.TarifId}");

                contractInfo.TarifId = tarifInfo.TarifId;

                var dateStart = parameters.RentFromTime.ToLocalTime();
                var dateFinish = parameters.RentToTime.ToLocalTime();

                contractInfo.DateFrom = dateStart;
                contractInfo.DateTo = dateFinish;
                contractInfo.FilialFromId = parameters.RentFilialFrom;

                // Writes the default back into parameters, so the contract's FilialId below also
                // uses it. Example: RentFilialFrom 3 and RentFilialTo 0 give 3 for both.
                if (parameters.RentFilialTo <= 0)
                    parameters.RentFilialTo = parameters.RentFilialFrom;

                contractInfo.FilialToId = parameters.RentFilialTo;

                // Addresses are replaced only when the caller sends a non-empty string; otherwise
                // the field's existing values stay.
                if (!string.IsNullOrEmpty(parameters.DeliveryAddress))
                    contractInfo.DeliveryAddress = new Address { source = parameters.DeliveryAddress };

                if (!string.IsNullOrEmpty(parameters.ReturnAddress))
                    contractInfo.ReturnAddress = new Address { source = parameters.ReturnAddress };

                // crci starts with dates and tariff only; its services and discounts are added
                // below before Calculate runs.
                var crci = new CreateRentContractInfo
                {
                    DateFrom = contractInfo.DateFrom,
                    DateTo = contractInfo.DateTo,
                    Tarif = tarifInfo,
                    AddServices = new List<ServicePriceItem>(),
                };

                // A null services list is treated as empty, so the loop below runs zero times.
                if (parameters.ServicesList == null)
                    parameters.ServicesList = new List<ServicePriceItem>();

                // Loads the services the car offers, and each requested service is matched in that
                // list by Code. A positive BasePrice from the caller overrides the catalogue
                // price, and Count always comes from the caller. Example: code X with BasePrice 0
                // and Count 2 keeps the catalogue price with count 2.
                var addServices = new XPAddServicesManager().GetAddServicesForContract(null, new List<DictValue>(), new List<ServicePriceItem>(), carInfo);

                foreach (var service in parameters.ServicesList)
                {
                    var s = addServices.FirstOrDefault(x => x.Code == service.Code);

                    if (service.BasePrice > 0)
                        s.BasePrice = service.BasePrice;

                    s.Count = service.Count;
                    crci.AddServices.Add(s);
                }

                // Discounts use the promo code stored on the saved request and the saved request's
                // id, not the raw input string.
                crci.ClientDiscount = PromoCodeHelper.GetClientDiscountWithPromocode(modifyRequest.ProposedPromoCode, client.Discount, client, true, true);
                crci.FilialFromId = contractInfo.FilialFromId;

                crci.AutoDiscountPercent = PromoCodeHelper.GetAutoDiscountWithPromocode(modifyRequest.ProposedPromoCode, contractInfo.Auto.AutoDiscount, client, modifyRequest.ItemID, true, true);

                var calcResult = RentCalculator.Calculate(crci);

                // TotalSumm is stored as ContractSum, which ToRentRequestDto later returns as
                // RentSum. The applied discounts are kept with their promo effect included.
                contractInfo.ContractSum = calcResult.TotalSumm;
                contractInfo.CurrentPrice = calcResult.CurrentPrice;
                contractInfo.BasePrice = calcResult.BasePrice;
                contractInfo.OpenedServicesList = calcResult.ServicesList;
                contractInfo.ClientDiscountWithPromo = crci.ClientDiscount;
                contractInfo.DiscountWithPromo = crci.AutoDiscountPercent;

                // The edited ContractSimpleInfo reaches storage only through its field's Value, so
                // it is serialized back before the steps are set on the request and saved.
                contractInfoField.Value = contractInfo.Json;

                fieldContractInfos.ResetSummaryInfo();
                modifyRequest.SummaryFields = fieldContractInfos.SummaryFields;

                modifyRequest.SetSalesSteps(fieldContractInfos);
                modifyRequest.UpdateBigData(t, false);

                // A false return from Update is turned into an exception.
                if (!modifyRequest.Update(t))
                    throw new Exception("ошибка сохранения заявки");

                // Returning from the lambda ends the transactional work with the request saved and
                // no contract; LongParamValue2 stays unset.
                if (!parameters.CreateContract)
                    return;

                // The company must be a positive id that exists in the configured companies buffer
                // before any contract is created.
                if (parameters.ContractCompanyId <= 0)
                    throw new Exception("не указан код юридического лица для создания договора");

                if (!XL.Base.Companies.Config.CompaniesBuffer.ContainsKey(parameters.ContractCompanyId))
                    throw new Exception($"юридическое лицо с кодом {parameters.ContractCompanyId} не найдено в конфигурации");



                // Copies the chosen tariff into a TarifDto. It is stored as JSON in TarifString
                // and also kept in OpenedInfo.Tarif. When tarifInfo has no TarifDto, the formulas
                // default to empty strings, rounding to rtRoundOne, and IsAutoGenTarif to false.
                var tarifDto = new TarifDto()
                {
                    Id = tarifInfo.TarifId,
                    Title = tarifInfo.FullTitle,
                    TarifGroup = tarifInfo.TarifGroup,
                    TarifType = tarifInfo.TarifType,
                    Items = tarifInfo.Items,
                    OverSumm = tarifInfo.OverSumm,
                    Formula = tarifInfo.TarifDto?.Formula ?? "",
                    RoundType = tarifInfo.TarifDto?.RoundType ?? XL.Base.Money.RoundTypes.rtRoundOne,
                    HourFormula = tarifInfo.TarifDto?.HourFormula ?? "",
                    HourFormulaOpen = tarifInfo.TarifDto?.HourFormulaOpen ?? "",
                    LateHourFormula = tarifInfo.TarifDto?.LateHourFormula ?? "",
                    IsAutoGenTarif = tarifInfo.TarifDto?.IsAutoGenTarif ?? false,
                    
                }; //клонирование тарифной сетки

                // A null from Create becomes a SimpleErrorMessageException, not a plain Exception.
                var contract = new XPContractItemsFactory().Create(t) ?? throw new SimpleErrorMessageException("ошибка создания договора");

                var company = XL.Base.Companies.Config.CompaniesBuffer[parameters.ContractCompanyId];

                if (company == null)
                    throw new Exception("юридическое лицо по умолчанию не найдено");

                var contractTypeName = "prokat";
                var family = XL.Base.Dogovors.DogovorFamily.Prokat;

                // The next number depends on the issuing filial, the company, the current time,
                // the family, the type name and the client's citizenship. DogovorIndex is set only
                // if stripping the prefix leaves a number; otherwise it keeps its default.
                contract.StringNumber = new XL.Base.Contracts.DogovorNumbersGenerator(new XL.Base.Dogovors.ContractItemsFactory()).GetNextDogovorNumber(parameters.RentFilialFrom, company.ItemID, System.DateTime.Now, family, contractTypeName, "", client.IsCitizenshipRF);
                long index;

                if (long.TryParse(XL.Base.Contracts.DogovorNumbersGenerator.RemovePrefixFromDogNumber(parameters.RentFilialFrom, company.ItemID, family, contract.StringNumber, contractTypeName, client.IsCitizenshipRF), out index))
                    contract.DogovorIndex = index;

                contract.ContractTypeName = contractTypeName;
                contract.Family = family;
                contract.RequestId = modifyRequest.ItemID;
                contract.ClientId = client.ID;
                contract.AutoId = carInfo.ItemID;
                contract.AutoTitle = carInfo.TitleSt;
                contract.AutoCode1 = carInfo.CustomCode1;
                contract.AutoCode2 = carInfo.CustomCode2;
                contract.AutoClassCode = carInfo.AutoClassCode;
                contract.PartnerName = carInfo.PartnerOwnerName;
                contract.PartnerId = carInfo.PartnerOwnerCode;
                contract.TarifId = tarifDto.Id;
                // Serialized with the shared date format settings, so dates in the stored tariff
                // follow the system's JSON date format.
                contract.TarifString = JsonConvert.SerializeObject(tarifDto, XL.Base.Config.JsonDateFormatSettings);
                contract.DateTimeFrom = crci.DateFrom;
                contract.DateTimeTo = crci.DateTo;
                contract.ContractDateTimeTo = crci.DateTo;
                contract.CompanyId = parameters.ContractCompanyId;
                contract.FromFilialId = parameters.RentFilialFrom;
                // FilialId is the return filial, which defaults to the issuing filial as set
                // above.
                contract.FilialId = parameters.RentFilialTo;
                contract.CreateOrUpdateActs(t);
                contract.StateNumber = 8;

                if (!string.IsNullOrEmpty(parameters.ClientComment))
                    contract.Annotation = parameters.ClientComment;

                // OpenedInfo records the opening price state. Deposit, external discount and
                // transfer days start at 0. Two percentages are rounded to 2 places with
                // AwayFromZero: 7.125 becomes 7.13.
                var oi = new OpenedInfo
                {
                    DepositSum = 0,
                    BasePrice = calcResult.BasePrice,
                    IsCustomBasePrice = calcResult.IsCustomBasePrice,
                    CurrentPrice = calcResult.CurrentPrice,
                    IsCustomCurrentPrice = calcResult.IsCustomCurrentPrice,
                    ServicesSum = calcResult.TotalSumm,
                    AddServices = calcResult.AddServicesSumm,
                    AddServicesList = calcResult.ServicesList,
                    Discount = calcResult.DiscountSumm,
                    ExternalDiscountSum = 0,
                    ResultDiscountPercent = Math.Round(calcResult.DiscountPercent, 2, MidpointRounding.AwayFromZero),
                    ClientDiscountPercent = calcResult.ClientDiscount,
                    TarifDiscountPercent = calcResult.TarifDiscount,
                    AutoDiscountPercent = Math.Round(calcResult.AutoDiscount, 2, MidpointRounding.AwayFromZero),
                    TransferCountDays = 0,
                    DateTimeFrom = contract.DateTimeFrom,
                    DateTimeTo = contract.DateTimeTo,
                    LiabilityLimit = contract.LiabilityLimit,
                    TarifValue = calcResult.TarifValue,
                    EstimatedDaysCount = calcResult.EstimatedDaysCount,
                    IsUpperMilleageLimit = calcResult.IsUpperMilleageLimit,
                    DayHoursePart = calcResult.DayHoursePart,
                    Tarif = tarifDto
                };
                oi.AutoDiscountBeforeDate = carInfo.TarifDiscountBeforeDate;

                contract.OpenedInfo = oi;
                contract.OpenedServicesList = calcResult.ServicesList;

                // One timestamp is shared by the calculations and the opening operation, so both
                // record the same moment.
                var opDtCalc = DateTime.Now;

                // Turns the calculator result into calculation rows for the rent period, split by
                // the contract's SplitPeriodType, with the same services list.
                var calculations = XpContractsHelper.CreateCalculations(calcResult, opDtCalc, contract, crci.DateFrom, crci.DateTo, contract.SplitPeriodType, 0, 0, calcResult.ServicesList);

                // The issuing filial must exist in the filials buffer, because its id and title
                // are written into the operation.
                var filial = XL.Base.Filials.Config.FilialsBuffer.Values.FirstOrDefault(x => x.ID == parameters.RentFilialFrom) ?? throw new Exception($"филиал с кодом {parameters.RentFilialFrom} не найден");

                var opFactory = new OperationItemsFactory();

                // Records the contract opening as an operation bound to this contract, client and
                // filial, with the serialized OpenedInfo attached.
                var contractOpeningOperation = opFactory.AddOperation(-1,
                                                                      "system",
                                                                      opDtCalc,
                                                                      XL.Base.Money.MoneyDirection.mdCredit,
                                                                      XL.Base.Sources.SourcesManager.InnerSource,
                                                                      XL.Base.Operations.OperationTypes.Movement,
                                                                      filial.ID,
                                                                      filial.Title,
                                                                      contract.CompanyId,
                                                                      -1,
                                                                      contract.ID,
                                                                      contract.ID,
                                                                      contract.StringNumber,
                                                                      contract.FamilyCode,
                                                                      contract.ContractTypeName,
                                                                      client,
                                                                      0,
                                                                      $"Открытие договора {contract.StringNumber}",
                                                                      "",
                                                                      (int)contract.State,
                                                                      "",
                                                                      JsonConvert.SerializeObject(contract.OpenedInfo),
                                                                      -1,
                                                                      false,
                                                                      null,
                                                                      false,
                                                                      "",
                                                                      t);

                // Client details and the OpenedInfo JSON are set on the returned operation object
                // after AddOperation.
                contractOpeningOperation.DogovorClientId = client.ID;
                contractOpeningOperation.DogovorClientFio = client.DisplayName;
                contractOpeningOperation.ClientLegalStatus = client.ClientLegalStatus;
                contractOpeningOperation.ClientLoyaltyStatus = client.ClientLoyaltyStatus;
                contractOpeningOperation.CurrentData = contract.OpenedInfo.Json;
                contractOpeningOperation.AdditionalInfo = contract.OpenedInfo.Json;

                contractOpeningOperation.AmountIntervalBegin = contract.DateTimeFrom;
                contractOpeningOperation.AmountIntervalEnd = contract.DateTimeTo;
                // Amount is the contract length in days, including fractions. Example: a 2-day
                // 12-hour period gives 2.5.
                contractOpeningOperation.Amount = (decimal)contract.ContractPeriod.TotalDays;
                contractOpeningOperation.AmountTitle = XL.Base.Utils.CommonTools.GetTimeIntervalString(contract.ContractPeriod, true, true, true);


                // Partner share defaults to none. A percent scheme uses PartnerShemeValue; an
                // add-services scheme uses PartnerShemeValue2 and the add-services payment
                // category. The partner's id and name are passed on only if the chosen value is
                // positive. Example: rps_Percent with value 10 passes 10 and the partner;
                // rps_Percent with value 0 passes nothing.
                var partnerId = 0L;
                var partnerName = "";
                var partnerShemeValue = 0d;
                var partnerShemeCategory = 0L;


                if (contract.PartnerId > 0)
                {
                    if (contract.PartnerShemeType == XL.Base.Money.PartnerShemeTypes.rps_Percent && contract.PartnerShemeValue > 0)
                        partnerShemeValue = Convert.ToDouble(contract.PartnerShemeValue);
                    else
                        if (contract.PartnerShemeType == XL.Base.Money.PartnerShemeTypes.rps_AddServicesPercent && contract.PartnerShemeValue2 > 0)
                    {
                        partnerShemeValue = Convert.ToDouble(contract.PartnerShemeValue2);
                        partnerShemeCategory = XL.Base.PaymentCategories.Config.PaysCategoryAddServices;
                    }

                    if (partnerShemeValue > 0)
                    {
                        partnerId = contract.PartnerId;
                        partnerName = contract.PartnerName;
                    }
                }


                // The cast to SqlTransaction throws InvalidCastException if t is any other
                // transaction type.
                contractOpeningOperation.UpdateCalculations(-1,
                                                            "system",
                                                            contract,
                                                            carInfo,
                                                            parameters.RentFilialFrom,
                                                            company.ItemID,
                                                            calculations,
                                                            partnerId,
                                                            partnerName,
                                                            partnerShemeValue,
                                                            partnerShemeCategory,
                                                            (SqlTransaction)t);

                // Stores the contract after its acts, OpenedInfo and opening operation are set up,
                // still inside the same transaction.
                XPContractProcessors.UpdateContract(contract, -1, t);

                result.LongParamValue2 = contract.ID;
            });

            return result;
        }

        /// <summary>
        /// Creates a plain request through ClientsApi.AddRequest, with no pricing, contract or
        /// transaction of its own. A known client is sent by id; otherwise only the phone is sent.
        /// </summary>
        public JsonRpc.SimpleOutputDto AddVerificationRequest(Dto.Params.AddVerificationRequestInputDto parameters)
        {
            ClientInfo domClient = null;

            if (!string.IsNullOrEmpty(parameters.ClientIntegrationId))
                domClient = parameters.GetDomClient();

            var addParameters = new JsonProcParams.AddRequestInputDto
            {
                ClientIntegrationId = parameters.ClientIntegrationId,
                InputData = new XL.Base.WebHelpers.Requests.InputRequest()
            };

            if (domClient != null)
                addParameters.InputData.ClientId = domClient.ID;
            else
                addParameters.InputData.ClientPhone = parameters.ClientPhone;

            addParameters.InputData.Source = parameters.RequestSource;
            addParameters.InputData.ExternalImages = parameters.DocumentsUrls;
            addParameters.InputData.DealTypeId = Convert.ToInt32(parameters.RequestDealTypeId);
            addParameters.InputData.FilialId = parameters.RequestFilialId;
            addParameters.InputData.PromoCode = parameters.PromoCode;

            var result = new XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.ClientsApi().AddRequest(addParameters);

            return result;
        }

        /// <summary>
        /// A null factory result gives an empty sequence. OfType drops any item that isn't a
        /// BaseXPContract, and the Select is lazy, so ToReservation runs only when the result is
        /// enumerated.
        /// </summary>
        public Dto.Params.GetClientReservationsOutputDto GetClientReservations(JsonProcParams.BasicClientInputDto parameters)
        {
            var client = parameters.GetDomClient();

            return new Dto.Params.GetClientReservationsOutputDto
            {
                Reservations = new XL.Base.Dogovors.ContractItemsFactory().GetReservationsByClientId(client.ID)?.OfType<BaseXPContract>().Select(ReservationHelpers.ToReservation) ?? Enumerable.Empty<Reservation>()
            };
        }

        /// <summary>
        /// Returns the client's current contracts from the strategy, newest DateTimeFrom first. As
        /// with reservations, only BaseXPContract items are kept and the mapping stays lazy.
        /// </summary>
        public Dto.Params.GetClientContractsOutputDto GetClientContracts(JsonProcParams.BasicClientInputDto parameters)
        {
            var client = parameters.GetDomClient();

            return new Dto.Params.GetClientContractsOutputDto
            {
                Contracts = StrategyHelper.Instance.GetActualClientsContractsStrategy(
                                   client.ID,
                                   false,
                                   "DateTimeFrom",
                                   SortModes.Descending,
                                   null
                               )?.OfType<BaseXPContract>().Select(ContractHelpers.ToDto) ?? Enumerable.Empty<ContractDto>()
            };
        }

        public List<GeoVisorDto> GetClientGeovisorFines(JsonProcParams.BasicClientInputDto parameters)
        {
            var client = parameters.GetDomClient();

            // get all fines for this client
            var factory = new GeovisorFactory();
            // The client condition is added to whatever the new filter already holds. Example:
            // empty gives "ContractClientId = 42"; "X = 1" gives "X = 1 and ContractClientId =
            // 42".
            var filter = factory.CreateFilter();

            if (!String.IsNullOrEmpty(filter.AdditionalFilter))
                filter.AdditionalFilter += " and ";

            filter.AdditionalFilter += $"ContractClientId = {client.ID}";

            var kenejdaFines = factory.GetByFilter(filter);
            var result = new List<GeoVisorDto>();

            foreach (var kenejdaFine in kenejdaFines)
            {
                result.Add(FineHelpers.ToDto(kenejdaFine));
            }

            return result;
        }

        /// <summary>
        /// A fine belongs to the caller when its ClientCode equals the client's ID; it is returned
        /// without contract data.
        /// </summary>
        public FineDto GetClientFine(JsonProcParams.SimpleObjectInputDto parameters)
        {
            var client = parameters.GetDomClient();
            var fine = new VehicleFineItemsFactory().GetById(parameters.ObjectId);

            if (fine.ClientCode != client.ID)
                throw new Exception("указанный договор не принадлежит данному клиенту");

            return FineHelpers.ToDto(fine, null);
        }

        /// <summary>
        /// Builds the full fine DTO only to read its image URIs; a null URI list comes back as an
        /// empty list.
        /// </summary>
        public List<string> GetClientFineImages(JsonProcParams.SimpleObjectInputDto parameters)
        {
            var client = parameters.GetDomClient();
            var fine = new VehicleFineItemsFactory().GetById(parameters.ObjectId);

            if (fine.ClientCode != client.ID)
                throw new Exception("указанный договор не принадлежит данному клиенту");

            return FineHelpers.ToDto(fine, null).AttachedImageUris?.ToList() ?? new List<string>();
        }

        /// <summary>
        /// Gives each picture a Code equal to its index ("0", "1", ...) on the loaded fine object
        /// and returns that same list. With no pictures, an empty list is returned.
        /// </summary>
        public List<Picture> GetClientFineImagesObjects(JsonProcParams.SimpleObjectInputDto parameters)
        {
            var client = parameters.GetDomClient();
            var fine = new VehicleFineItemsFactory().GetById(parameters.ObjectId);

            if (fine.ClientCode != client.ID)
                throw new Exception("указанный договор не принадлежит данному клиенту");

            if(fine.FineData?.Pictures != null
                && fine.FineData?.Pictures.Count > 0)
            {
                for (int i = 0; i < fine.FineData?.Pictures.Count; i++)
                {
                    fine.FineData.Pictures[i].Code = i.ToString();
                }
                return fine.FineData.Pictures;
            }

            return new List<Picture>();
        }

        /// <summary>
        /// Fines are sorted newest first by ExternalCreationDateTimeDt. Their contracts are loaded
        /// in one call and keyed by ID, so each fine gets its contract DTO, or null when no
        /// BaseXPContract matches its ContractCode.
        /// </summary>
        public Dto.Params.GetClientFinesOutputDto GetClientFines(JsonProcParams.BasicClientInputDto parameters)
        {
            var client = parameters.GetDomClient();
            var fines = new VehicleFineItemsFactory().GetByClientId(client.ID, "ExternalCreationDateTimeDt", SortOrder.Descending)?.ToList() ?? new List<VehicleFine>();
            var bindedContracts = new XL.Base.Dogovors.ContractItemsFactory().GetByIds(fines.Select(f => f.ContractCode))?.OfType<MELVANOR.Common.Contracts.Base.BaseXPContract>().ToDictionary(c => c.ID) ?? new Dictionary<long, BaseXPContract>();

            return new Dto.Params.GetClientFinesOutputDto
            {
                Fines = fines.Select(f => FineHelpers.ToDto(f, bindedContracts.GetOrDefault(f.ContractCode)?.ToDto()))
            };
        }

        /// <summary>
        /// Returns a contract with its operations, each operation's payments and calculations, all
        /// calculations, money info and full contract data. It requires the contract to belong to
        /// the caller and reads it all inside one transaction.
        /// </summary>
        public Dto.Params.GetContractInfoOutputDto GetContractInfo(JsonProcParams.SimpleObjectInputDto parameters)
        {
            if (parameters.ObjectId <= 0)
                throw new Exception("id объекта не задан");

            var client = parameters.GetDomClient();

            var contract = new XL.Base.Dogovors.ContractItemsFactory().GetById(parameters.ObjectId);
            
            var baseXPContract = contract as MELVANOR.Common.Contracts.Base.BaseXPContract;

            if (contract.ClientId != client.ID)
                throw new Exception("указанный договор не принадлежит данному клиенту");

            var result = new Dto.Params.GetContractInfoOutputDto();

            TransactionHelper.InTransaction(t =>
            {
                var operations = contract.GetContractOperations(false, t);

                result.Operations = operations.Select(x => x.ToDto()).ToList();

                var payTasks = new PaymentItemsFactory().GetPaymentsForOperationsList(operations.Select(x => x.Id).ToList(), t);

                // Acquiring commission payments are removed before they are matched to operations,
                // so they appear nowhere in the result.
                payTasks = payTasks.Where(x => x.CategoryId != XL.Base.PaymentCategories.Config.PaysCategoryAcquiringCommission).ToList();//исключить комиссионные платежи

                var moneyInfo = contract.GetMoneyInfo(t);

                var calcs = moneyInfo.AllCalculations;

                foreach (var operationDto in result.Operations)
                {
                    // OperationId on the DTO is converted to long to match the payment and
                    // calculation ids. Example: OperationId "57" collects every payment whose
                    // PaymentOperationId is 57. CustomValue1 gets the numeric service type of each
                    // item's category.
                    operationDto.Payments = payTasks.Where(x => x.PaymentOperationId == Convert.ToInt64(operationDto.OperationId)).Select(x => x.ToDto()).ToList();

                    operationDto.Payments.ForEach(x => x.CustomValue1 = ((int)ProkatMoneyInfo.GetServicesTypeForCategory(x.CategoryId, x.CategoryTItle)).ToString());
                    
                    operationDto.Calculations = calcs.Where(x => x.CalculationOperationId == Convert.ToInt64(operationDto.OperationId)).Select(x => x.ToDto()).ToList();
                    
                    operationDto.Calculations.ForEach(x => x.CustomValue1 = ((int)ProkatMoneyInfo.GetServicesTypeForCategory(x.CategoryId, x.CategoryTItle)).ToString());

                }

                // The same calculations are also returned as one flat list, independent of the
                // per-operation grouping above.
                result.ContractCalculations = new List<XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.CalculationDto>();
                result.ContractCalculations.AddRange(calcs.Select(x => x.ToDto()));
                result.ContractCalculations.ForEach(x => x.CustomValue1 = ((int)ProkatMoneyInfo.GetServicesTypeForCategory(x.CategoryId, x.CategoryTItle)).ToString());

                result.MoneyInfo = moneyInfo.ToDto();
                result.ContractInfo = ContractHelpers.ToFullDto(baseXPContract, t);
            }, null);

            return result;
        }

        /// <summary>
        /// Extends an active contract to a new end time. It validates and normalizes ExtendTo,
        /// prices the extension through CalculateContractExtend, then records it in a transaction
        /// through ExtendContract. It returns the operation and its calculations.
        /// </summary>
        public Dto.Params.ContractExtend.ContractExtendOutputDto ContractExtend(Dto.Params.ContractExtend.ContractExtendInputDto parameters)
        {
            if (parameters.ObjectId <= 0)
                throw new Exception("код договора не указан");

            var client = parameters.GetDomClient();

            parameters.ExtendTo = parameters.ExtendTo.ToLocalTime();

            var contract = new XPContractItemsFactory().GetById(parameters.ObjectId);

            if (contract == null)
                throw new Exception($"ошибка выборки договора с кодом: {parameters.ObjectId}");

            if (contract.ClientId != client.ID)
                throw new Exception("указанный договор не принадлежит данному клиенту");

            // API logging is switched by a config string and is on only when that string is
            // exactly "1".
            if (XL.Base.Security.Config.EnableAPILog == "1")
                UserLogManager.Instance.AddMessageLog("Вызов API:ContractExtend-0", UserActionType.Error, "", JsonConvert.SerializeObject(parameters));

            // Only contracts in the TransferToClient state can be extended.
            if (contract.ContractCustomState != (long)XPContractStates.TransferToClient)
                throw new Exception($"договор находится в недопустимом статусе для продления: {contract.ContractCustomState}");

            var extendFrom = contract.DateTimeTo;

            parameters.ExtendTo = XL.Base.Utils.DateTools.TrimSeconds(parameters.ExtendTo);
            // The new end takes the seconds of the current end, so the interval holds whole
            // minutes. Example: current end 10:00:30 and requested 14:05:00 give 14:05:30.
            parameters.ExtendTo = parameters.ExtendTo.AddSeconds(extendFrom.Second); //исключаем возможные артефакты со смещением секунд

            // The new end must be strictly later than the current end; an equal or earlier time
            // throws.
            if (extendFrom >= parameters.ExtendTo)
                throw new Exception($"интервал продления задан некорректно: {extendFrom} - {parameters.ExtendTo}");

            // CalculateContractExtend loads the contract again and repeats the client, state and
            // interval checks on the same parameters.
            var calcResult = CalculateContractExtend(parameters);

            if (XL.Base.Security.Config.EnableAPILog == "1")
                UserLogManager.Instance.AddMessageLog("Вызов API:ContractExtend-1", UserActionType.Error, "", JsonConvert.SerializeObject(calcResult));

            var calculations = new List<XL.Base.Calculations.CalculationData>();

            // ExtendContract writes the extension with the computed result and services for the
            // interval from the old end to the new one. The new operation's calculations are read
            // inside the same transaction.
            var operation = TransactionHelper.InTransaction(t =>
            {
                var extendOperation = XPContractProcessors.ExtendContract(-1, "system", true, contract.ID, calcResult.CalcResult, calcResult.CalcResult.ServicesList, extendFrom, parameters.ExtendTo, 0, false, contract.Tarif.TarifDto, t, out XPContract contractObj);

                calculations.AddRange(extendOperation.GetCalculations(t).Select(x => x.GetCalculationData()));

                return extendOperation;
            }, null);

            return new Dto.Params.ContractExtend.ContractExtendOutputDto
            {
                Operation = operation.ToDto(),
                Calculations = calculations
            };
        }

        /// <summary>
        /// Prices a contract extension without writing anything. It reuses prices, services and
        /// discounts from the contract's opened info so that the extra period follows the terms
        /// already in force.
        /// </summary>
        public Dto.Params.ContractExtend.CalculateContractExtendOutputDto CalculateContractExtend(Dto.Params.ContractExtend.ContractExtendInputDto parameters)
        {
            if (parameters.ObjectId <= 0)
                throw new Exception("код договора не указан");

            var client = parameters.GetDomClient();

            if (XL.Base.Security.Config.EnableAPILog == "1")
                UserLogManager.Instance.AddMessageLog("Вызов API: CalculateContractExtend-0", UserActionType.Error, "", JsonConvert.SerializeObject(parameters, XL.Base.Config.JsonDateFormatSettings));

            parameters.ExtendTo = parameters.ExtendTo.ToLocalTime();

            var contract = new XPContractItemsFactory().GetById(parameters.ObjectId);

            if (contract == null)
                throw new Exception($"ошибка выборки договора с кодом: {parameters.ObjectId}");

            if (contract.ClientId != client.ID)
                throw new Exception("указанный договор не принадлежит данному клиенту");

            if (contract.ContractCustomState != (long)XPContractStates.TransferToClient)
                throw new Exception($"договор находится в недопустимом статусе для продления: {contract.ContractCustomState}");

            var extendFrom = contract.DateTimeTo;

            if (extendFrom >= parameters.ExtendTo)
                throw new Exception($"интервал продления задан некорректно: {extendFrom} - {parameters.ExtendTo}");

            // The extension is priced as a Prolongation from the current end to the requested end,
            // while OpenedDate keeps the original start.
            var crci = new CreateRentContractInfo()
            {
                OperationType = XL.Base.Operations.OperationTypes.Prolongation,
                OpenedDate = contract.DateTimeFrom,
                DateFrom = extendFrom,
                DateTo = parameters.ExtendTo
            };

            var operations = contract.GetContractOperations(true);

            // Price and period data come from two opened infos: the one returned by
            // GetLastOpenedInfo (kept in firstOpInfo) and the longest one. The calculator gets
            // both the last and the longest period with their prices.
            var firstOpInfo = contract.GetLastOpenedInfo(operations);
            var longestOpInfo = contract.GetLongestOpenedInfo(operations);

            crci.LastBasePrice = firstOpInfo.BasePrice;
            crci.LastCurrentPrice = firstOpInfo.CurrentPrice;
            crci.LastPeriod = firstOpInfo.DateTimeTo - firstOpInfo.DateTimeFrom;
            crci.LongestPeriod = longestOpInfo.DateTimeTo - longestOpInfo.DateTimeFrom;
            crci.LongestBasePrice = longestOpInfo.BasePrice;
            crci.LongestCurrentPrice = longestOpInfo.CurrentPrice;

            // When this config flag is "1", the extension always keeps firstOpInfo's current price
            // as a custom price.
            if (Config.ExtendContractAlwaysWithCurrentPrice == "1")
                crci.CustomCurrentPrice = firstOpInfo.CurrentPrice;

            var terrs = XL.Base.Dictionaries.Config.GetValuesByNames("auto_usingTerritory", contract.UsingTerritoryCodes.Values.ToList());

            new XPAddServicesManager().GetAddServicesForContract(new List<AddCalculationEventTypes> { AddCalculationEventTypes.RentAndTransferDays, AddCalculationEventTypes.RentOverDay }, terrs,
                firstOpInfo.AddServicesList, contract.GetAuto());

            var addServices = new List<ServicePriceItem>();

            // Keeps only services charged per day: an active cache entry with the same code must
            // have a TransferCountDays, RentOverDay or RentAndTransferDays event type. If
            // firstOpInfo has no service list, the contract's opened list is used instead.
            foreach (var service in (firstOpInfo.AddServicesList ?? contract.OpenedServicesList))
            {
                if (XL.Base.AddServices.Config.AddServicesCache.Values.Count(x => x.NonUse == false && x.Code == service.Code &&
                    (x.CalculationEventType == AddCalculationEventTypes.TransferCountDays ||
                    x.CalculationEventType == AddCalculationEventTypes.RentOverDay ||
                    x.CalculationEventType == AddCalculationEventTypes.RentAndTransferDays)) > 0)
                    addServices.Add(service);
            }

            crci.TransferCountDays = contract.OpenedInfo.TransferCountDays;

            crci.Tarif = contract.Tarif;
            crci.AddServices = addServices;
            crci.AutoDiscountPercent = firstOpInfo.AutoDiscountPercent;
            // The client discount is the client's current one, while the car discount comes from
            // firstOpInfo.
            crci.ClientDiscount = client.Discount;
            crci.CustomDiscountSum = 0;

            // Custom base and current prices carry over only when firstOpInfo marks them as
            // custom.
            if (firstOpInfo.IsCustomBasePrice)
                crci.CustomBasePrice = firstOpInfo.BasePrice;

            if (firstOpInfo.IsCustomCurrentPrice)
                crci.CustomCurrentPrice = firstOpInfo.CurrentPrice;

            var calcResult = new Dto.Params.ContractExtend.CalculateContractExtendOutputDto();

            if (XL.Base.Security.Config.EnableAPILog == "1")
                UserLogManager.Instance.AddMessageLog("Вызов API: CalculateContractExtend-1", UserActionType.Error, "", JsonConvert.SerializeObject(crci, XL.Base.Config.JsonDateFormatSettings));

            calcResult.CalcResult = RentCalculator.Calculate(crci);

            if (XL.Base.Security.Config.EnableAPILog == "1")
                UserLogManager.Instance.AddMessageLog("Вызов API: CalculateContractExtend-2", UserActionType.Error, "", JsonConvert.SerializeObject(calcResult, XL.Base.Config.JsonDateFormatSettings));

            return calcResult;
        }

        /// <summary>
        /// ObjectId is a contract id here. ObjectDescriptorLong picks its In or Out act, and any
        /// other act type is rejected before any lookup.
        /// </summary>
        public Dto.Params.GetActInfoOutputDto GetActInfo(JsonProcParams.SimpleObjectInputDto parameters)
        {
            if (parameters.ObjectId <= 0)
                throw new Exception("id контракта не задан");

            if (parameters.ObjectDescriptorLong != (long)XL.Base.Acts.ActTypes.In && parameters.ObjectDescriptorLong != (long)XL.Base.Acts.ActTypes.Out)
                throw new Exception("задан некорректный тип акта");

            var client = parameters.GetDomClient();

            var contract = (BaseXPContract) new BaseXPContractItemsFactory().GetById(parameters.ObjectId);

            if (contract.ClientId != client.ID)
                throw new Exception("указанный договор не принадлежит данному клиенту");

            var act = parameters.ObjectDescriptorLong == (long) XL.Base.Acts.ActTypes.Out ? contract.GetOutnAct() : contract.GetInAct();

            // An act in the empty or not-initialized state is treated as not filled and throws.
            if (act.ActState == XL.Base.Acts.ActStates.EmptyActState || act.ActState == XL.Base.Acts.ActStates.NotInitedState)
                throw new Exception("акт не заполнен");

            var car = (MELVANOR.Common.Auto.XPAuto)new XL.Base.Auto.VehicleItemsFactory().GetById(act.AutoId);

            var bodyScheme = car.PrimaryInfo.BodySchemeCode;

            // Cars with no body scheme code get "sedan".
            if (string.IsNullOrEmpty(bodyScheme))
                bodyScheme = "sedan";

            // Dictionary items are formatted as 'code':'title' and joined with the "," separator.
            // These strings are returned as they are, next to the damages JSON.
            var typesDamagesJoin = XL.Base.Utils.CommonTools.JoinSeparator(XL.Base.Dictionaries.Config.Dicts["dicts_damages_types"].Items.Select(i => "'" + i.Code + "':'" + i.Title + "'"), ",");
            var typesRepairJoin = XL.Base.Utils.CommonTools.JoinSeparator(XL.Base.Dictionaries.Config.Dicts["dicts_repair_types"].Items.Select(i => "'" + i.Code + "':'" + i.Title + "'"), ",");

            // Damages are taken as of the current moment, not as of the act's time.
            var damages = new XL.Base.AutoDamages.DamageItemsFactory().GetDamagesByAutoAtTheMoment(act.AutoId, DateTime.Now);

            var damagesJson = damages.Select(d => d.DamageDto).Serialize();

            var result = new Dto.Params.GetActInfoOutputDto
            {
                ID = act.ItemID,
                ActType = act.ActType,
                Mileage = act.MilleageSt,
                FuelCount = act.FuelCountSt,

                BodyStatus = act.BodyStatus,
                SalonStatus = act.SalonStatus,
                TruncStatus = act.TruncStatus,

                HasNewDamages = act.HasNewDamages,

                PlannedTime = act.PlannedTime,
                ClientTime = act.ClientTime,

                ActState = act.ActState,

                UserId = act.UserId,
                UserName = act.UserName,

                FilialId = act.FilialId,
                FilialName = act.Filial.Title,

                ActSignState = act.ActSignState,

                Images = act.Images.Images,
                BodySchemeCode = bodyScheme,
                DamageTypes = typesDamagesJoin,
                RepairTypes = typesRepairJoin,
                Damages = damagesJson
            };

            return result;
        }

        /// <summary>
        /// Accepts an act for the caller. The act's contract must belong to the client, and an
        /// electronic signature is attached only when SignDate is given.
        /// </summary>
        public JsonRpc.VoidRequestParams AcceptAct(Dto.Params.AcceptActInputDto parameters)
        {
            if (parameters.ObjectId <= 0)
                throw new Exception("id акта не задан");

            var client = parameters.GetDomClient();

            var act = new XPActItemsFactory().GetById(parameters.ObjectId);

            var contract = new BaseXPContractItemsFactory().GetById(act.ContractId);

            if (contract.ClientId != client.ID)
                throw new Exception("договор указанного акта не принадлежит данному клиенту");

            ESign sign = null;

            if (!string.IsNullOrEmpty(parameters.SignDate))
            {
                // CompanyId is checked only when it is positive; 0 or less skips the check and is
                // stored as -1.
                if (parameters.CompanyId > 0 && !XL.Base.Companies.Config.CompaniesBuffer.ContainsKey(parameters.CompanyId))
                    throw new XL.Base.WebHelpers.IntegrationApi.JsonRpc.InteractionApiException(XL.Base.WebHelpers.IntegrationApi.JsonRpc.ErrorCodes.SERVER_ERROR, "юр.лицо с заданным кодом не найдено");

                sign = new ESign
                {
                    SignDate = parameters.SignDate,
                    ContractVersion = parameters.ContractVersion,
                    ContractUrl = parameters.Documents,
                    KeyTransport = parameters.KeyTransport,
                    UserSignKey = parameters.UserSignKey,
                    UserSignHash = parameters.UserSignHash,
                    CompanyId = parameters.CompanyId > 0 ? parameters.CompanyId : -1
                };
            }

            // The client's FIO.Result is passed to ActProcessor.AcceptAct next to -1, the same
            // value this file passes as the first argument to AddOperation and ExtendContract.
            ActProcessor.AcceptAct(-1, client.FIO.Result, act.ItemID, act.ContractId, true, sign);

            return new JsonRpc.VoidRequestParams();
        }

        /// <summary>
        /// Lists method names through nameof, so renaming a method renames its entry.
        /// GetRentRequestsByIds is absent here and appears only in GetVoidValidationProcessors500.
        /// </summary>
        public static List<string> GetVoidValidationProcessors0()
        {
            return new List<string>()
            {
                nameof(GetClientContracts),
                nameof(GetClientFines),
                nameof(GetClientFineImages),
                nameof(GetClientFineImagesObjects),
                nameof(GetClientFine),
                nameof(GetClientGeovisorFines),
                nameof(GetContractInfo),
                nameof(GetActInfo),
                nameof(AcceptAct),
                nameof(CalculateContractExtend),
                nameof(ContractExtend),
                nameof(AddVerificationRequest),
                nameof(AddRentRequest),
                nameof(GetRentRequests),
                nameof(GetRentRequestInfo),
                nameof(CalcRentContract)
            };
        }

        /// <summary>
        /// Holds only GetRentRequestsByIds, the one request reader here that takes no client.
        /// </summary>
        public static List<string> GetVoidValidationProcessors500()
        {
            return new List<string>()
            {
                nameof(GetRentRequestsByIds)
            };
        }
    }
}
