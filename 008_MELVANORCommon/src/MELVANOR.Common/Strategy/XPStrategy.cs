/*
 * A set of static strategy handlers that the host platform calls at its extension points, each
 * taking the current objects and, where it reads or writes data, the caller's IDbTransaction. The
 * query helpers share one filter builder, GetClientContractsFilter, so counting, listing and DTO
 * loading of a client's contracts all apply the same state and type conditions. The write handlers
 * do their work inside the transaction they are given, either through item factories and Update
 * calls or through raw SqlCommand statements, and they leave commit or rollback to the caller.
 * InitCustomWebApi registers JSON-RPC procedures by version number and method name, and
 * InitCustomValidationProcessors attaches validators to some of those same names, so the two
 * methods must keep their name strings in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Atis.Aquilon2.Core;
using A2.Libs;
using BD.Fields;
using XL.Base;
using XL.Base.Analytics;
using XL.Base.Auto;
using XL.Base.BusinessTasks;
using XL.Base.Calculations;
using XL.Base.Clients;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.BaseObjects.Contracts;
using XL.Base.Common.Core;
using XL.Base.Common.CoreLink;
using XL.Base.Contacts;
using XL.Base.Dogovors;
using XL.Base.Filials;
using XL.Base.Modules.Configs.VehicleFines;
using XL.Base.Money;
using XL.Base.Operations;
using XL.Base.PaymentCategories;
using XL.Base.PaymentDocuments;
using XL.Base.Payments;
using XL.Base.Requests;
using XL.Base.Utils;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.BaseContracts;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params;
using XL.Base.WPF.Utils.Annotations;
using XL.Services.PaymentServices.Acquirinq;
using XL.Validator.Validation;
using MELVANOR.Common.AutoModel;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Base.DTO;
using MELVANOR.Common.Contracts.Delivery;
using MELVANOR.Common.Contracts.Repairment;
using MELVANOR.Common.Dogs;
using MELVANOR.Common.IntegrationApi;
using MELVANOR.Common.IntegrationApi.V0;
using MELVANOR.Common.IntegrationApi.V100;
using MELVANOR.Common.IntegrationApi.V100.Act;
using MELVANOR.Common.IntegrationApi.V100.Autos;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using MELVANOR.Common.IntegrationApi.V500;
using MELVANOR.Common.Tarifs;
using JsonRpc = XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using Params = MELVANOR.Common.IntegrationApi.V0.Dto.Params;
using V0Dto = MELVANOR.Common.IntegrationApi.V0.Dto;
using V100Dto = MELVANOR.Common.IntegrationApi.V100.Dto;
using V500Dto = MELVANOR.Common.IntegrationApi.V500.Dto;
using SqlCommand = System.Data.SqlClient.SqlCommand;
using SqlConnection = System.Data.SqlClient.SqlConnection;
using SqlTransaction = System.Data.SqlClient.SqlTransaction;

namespace MELVANOR.Common.Strategy
{
    /// <summary>
    /// Holds no fields, so each handler's result depends only on its arguments, the database
    /// reached through the transaction, and global configuration such as XL.Base.Config and the
    /// filial buffer.
    /// </summary>
    public static class XPStrategy
    {

        #region Методы-обработчики

        /// <summary>
        /// Возвращает объект глобальных переменных
        /// </summary>
        /// <returns></returns>
        public static IGlobalVars GetNewGlobalVarsObject()
        {
            // Builds a new instance on every call, so two callers never share one globals object
            // through this method.
            return new Analytics.XPGlobalVars();
        }

        /// <summary>
        /// Конвертация договора в DTO XP
        /// </summary>
        /// <returns></returns>
        public static IBaseObject ConvertContractToDto(BaseDogovor contract)
        {
            //Примечание: популярная ошибка - не добавлять правило по умолчанию для BaseXPContract и обнаружить потом эту ошибку когда большая часть функционала будет написана и будет не так-то просто передалать
            if (contract is RepairmentContract realContract)
            {
                // Testing RepairmentContract before the general case gives realContract that
                // static type, so the compiler picks the ToModuleDto overload for repair
                // contracts, and repair contracts never reach the BaseXPContract branch.
                return BaseXPContractModuleHelper.ToModuleDto(realContract);
            }
            else if (contract is BaseXPContract xpcontract)
            {
                //так должно быть по умолчанию см.описание выше
                return BaseXPContractModuleHelper.ToModuleDto(xpcontract);
            }
            else
            {
                // Every contract that is neither a RepairmentContract nor a BaseXPContract lands
                // here and raises a plain Exception, so the caller gets no DTO for it.
                throw new Exception("неизвестный тип контракта для конвертации в DTO");
            }

        }

        /// <summary>
        /// Обработчик на автозаполнение дополнительных полей словаря
        /// </summary>
        /// <param name="dictCode">код словаря</param>
        public static List<Field> GetDictionaryAdditionalFields(string dictCode)
        {
            // Starts empty, and an unknown or null dictionary code leaves it empty, so callers
            // always get a list and never null.
            List<Field> res = new List<Field>();

            // Matching is exact and case-sensitive on the dictionary code. Each case gives fixed
            // column slots (LeftBorder, RightBorder, Value1..Value4) a display title for that
            // dictionary only.
            switch (dictCode)
            {
                // This dictionary uses only the LeftBorder slot, which is titled as a status code.
                case "user_dicts_security_statement":
                    res.Add(new Field() { Code = "LeftBorder", Title = "Код статуса" });
                    break;

                // Income bounds go in LeftBorder/RightBorder, and the discount and bonus to apply
                // for that income band go in Value1 and Value2.
                case "user_dicts_client_profitability":
                    res.Add(new Field() { Code = "LeftBorder", Title = "Доход клиента от" });
                    res.Add(new Field() { Code = "RightBorder", Title = "Доход клиента до" });
                    res.Add(new Field() { Code = "Value1", Title = "Установить скидку" });
                    res.Add(new Field() { Code = "Value2", Title = "Установить бонус" });
                    break;

                // Value1 and Value2 keep placeholder titles that mark them as not in use, while
                // Value3 and Value4 carry the bonus percentage and its end date for the vehicle
                // class.
                case "dict_xp_AutoClass":
                    res.Add(new Field() { Code = "LeftBorder", Title = "Мойка кузова, р." });
                    res.Add(new Field() { Code = "RightBorder", Title = "Чистка салона, р." });
                    res.Add(new Field() { Code = "Value1", Title = "не используется" });
                    res.Add(new Field() { Code = "Value2", Title = "не используется" });
                    res.Add(new Field() { Code = "Value3", Title = "Начислять бонус (%)" });
                    res.Add(new Field() { Code = "Value4", Title = "Бонусы до даты" });
                    break;

                // Value2 gets no title for this dictionary. Value3 holds a list of OKATO codes,
                // the Russian classifier of administrative territories.
                case "auto_usingTerritory":
                    res.Add(new Field() { Code = "LeftBorder", Title = "Обнуление ответственности, р./день" });
                    res.Add(new Field() { Code = "RightBorder", Title = "Безлимтиный пробег, р./день" });
                    res.Add(new Field() { Code = "Value1", Title = "Выезд в регион, р." });
                    res.Add(new Field() { Code = "Value3", Title = "Коды ОКАТО" });
                    break;
            }

            // The order of Add calls sets the order in which the extra fields are returned.
            return res;
        }

        /// <summary>
        /// Стратегия рассчета статуса лояльности клиента
        /// </summary>
        /// <param name="client">клиент</param>
        /// <returns>ClientLoyaltyStatusTypes</returns>
        public static ClientLoyaltyStatusTypes ContractsClientLoyaltyStatusStrategy(ClientInfo client)
        {
            // Thresholds on the contract count: 3 or more gives PREMIUM, exactly 2 gives GOLD,
            // exactly 1 gives SILVER, and 0 or any negative count falls through to NON_CLIENT. For
            // example, CountContracts = 2 fails the first test and passes the second, so it yields
            // GOLD.
            if (client.CountContracts > 2)
            {
                // Reached for any count above 2, so 3 and 30 contracts get the same status.
                return ClientLoyaltyStatusTypes.PREMIUM;
            }
            else if (client.CountContracts > 1)
            {
                return ClientLoyaltyStatusTypes.GOLD;
            }
            else if (client.CountContracts > 0)
            {
                return ClientLoyaltyStatusTypes.SILVER;
            }

            // Also covers a client whose counter has not been filled and still reads zero.
            return ClientLoyaltyStatusTypes.NON_CLIENT;
        }

        /// <summary>
        /// Обработчик на формирование пользовательского текста для СМС
        /// </summary>
        /// <param name="smsText">текст СМС</param>
        /// <param name="baseContract">договор</param>
        /// <param name="client">клиент</param>
        /// <param name="applyTestValues">подставить тестовые значения</param>
        /// <param name="transaction">транзакция</param>
        /// <returns>string</returns>
        public static string RenderCustomSmsText(string smsText, BaseDogovor baseContract, ClientInfo client, bool applyTestValues, IDbTransaction transaction)
        {
            // StringBuilder.Replace swaps every occurrence of a placeholder, and a placeholder
            // that is not in the text is a no-op. So templates may use any subset of the
            // placeholders, and each may appear any number of times.
            var rs = new StringBuilder(smsText);

            // The test branch ignores baseContract and fills every placeholder with sample values,
            // so a template can be previewed without a real contract.
            if (applyTestValues)
            {
                //Форматы даты и времени заполнять разные чтобы визуально видеть что они подстанавливаются
                //вариант для проверки на тестовом сервере
                rs.Replace("%договор:время выдачи%", DateTime.Now.ToString(XL.Base.Config.DefaultTimeMediumFormat));
                // AddDays(1) keeps the sample return time strictly after the sample issue time.
                rs.Replace("%договор:время возврата%", DateTime.Now.AddDays(1).ToString(XL.Base.Config.DefaultTimeMediumFormat));
                
                // Fixed sample texts stand in for the delivery and pickup addresses.
                rs.Replace("%договор:адрес доставки%", "какой-то адрес доставки");
                rs.Replace("%договор:адрес забора%", "какой-то адрес забора");

                // Uses whichever filial comes first in the global buffer for every issue and
                // return placeholder. With an empty buffer filial is null, and the
                // null-conditional chains below put empty strings in.
                Filial filial = XL.Base.Filials.Config.FilialsBuffer.Values.FirstOrDefault();

                // A fixed sample name fills the creator placeholder.
                rs.Replace("%договор:создатель%", "Петров Сергей");
                rs.Replace("%договор:адрес выдачи%", filial?.Address ?? "");
                rs.Replace("%договор:пункт выдачи%", filial?.Title ?? "");
                rs.Replace("%договор:номер пункта выдачи%", filial?.Phone ?? "");
                rs.Replace("%договор:адрес приема%", filial?.Address ?? "");
                rs.Replace("%договор:пункт приема%", filial?.Title ?? "");
                rs.Replace("%договор:номер пункта приема%", filial?.Phone ?? "");

                // The sample sums agree with each other the way the real branch computes them:
                // rent 1000 + extras 2000 = 3000, and 3000 + deposit 3000 = 6000.
                rs.Replace("%договор:сумма аренды%", 1000.FormatSumm());
                rs.Replace("%договор:сумма допов%", 2000.FormatSumm());
                rs.Replace("%договор:сумма аренда+допы%", 3000.FormatSumm());
                rs.Replace("%договор:сумма залога%", 3000.FormatSumm());
                rs.Replace("%договор:сумма аренда+допы+залог%", 6000.FormatSumm());

                // Fixed vehicle sample values for the auto placeholders.
                rs.Replace("%авто:инфо%", "бмв 3-я серия, о884ка199");
                rs.Replace("%авто:марка%", "бмв");
                rs.Replace("%авто:марка-модель%", "бмв, X5");
                rs.Replace("%авто:госномер%", "о884ка199");
            }
            else if (baseContract != null)
            {
                // Only XPContract instances are rendered. For any other contract type, and when
                // baseContract is null, the placeholders stay in the text unchanged.
                if (baseContract is XPContract contract)
                {
                    // The return time comes from ContractDateTimeTo, while the issue time comes
                    // from DateTimeFrom.
                    rs.Replace("%договор:время выдачи%", contract.DateTimeFrom.ToString(XL.Base.Config.DefaultTimeMediumFormat));
                    rs.Replace("%договор:время возврата%", contract.ContractDateTimeTo.ToString(XL.Base.Config.DefaultTimeMediumFormat));

                    // Delivery and pickup addresses exist only on DeliveryParentContract. For
                    // other XPContract types those two placeholders are left unreplaced.
                    if (contract != null && contract is DeliveryParentContract contractWithDelivery)
                    {
                        // A single variable is reused for both lookups. Each branch reassigns it
                        // before reading it, so the pickup lookup never sees the delivery result.
                        DeliveryContract d = null;

                        //адрес доставки
                        if (rs.ToString().Contains("%договор:адрес доставки%"))
                        {
                            // Runs only when the delivery placeholder is in the template, which
                            // avoids a database lookup inside the transaction when the SMS does
                            // not need it.
                            d = contractWithDelivery.GetDeliveryToContract(transaction);

                            if (d != null)
                            {
                                // A missing delivery contract or a missing address object both
                                // produce the word "нет" ("no") instead of an empty gap.
                                rs.Replace("%договор:адрес доставки%", d.Address?.DisplayAddress ?? "нет");
                            }
                            else
                            {
                                rs.Replace("%договор:адрес доставки%", "нет");
                            }
                        }

                        //адрес забора
                        if (rs.ToString().Contains("%договор:адрес забора%"))
                        {
                            // Same pattern as the delivery address, using the delivery that brings
                            // the car back from the client.
                            d = contractWithDelivery.GetDeliveryFromContract(transaction);

                            if (d != null)
                            {
                                // A missing pickup contract or a missing address both give "нет".
                                rs.Replace("%договор:адрес забора%", d.Address?.DisplayAddress ?? "нет");
                            }
                            else
                            {
                                rs.Replace("%договор:адрес забора%", "нет");
                            }
                        }
                    }

                    // An empty string replaces the creator placeholder when no opening manager is
                    // set.
                    rs.Replace("%договор:создатель%", contract.OpenedDogovorManager?.FIO ?? "");
                    // Issue-point address and phone come from the FromFilial object, and the
                    // point's name comes from the separate FromFilialTitle property.
                    rs.Replace("%договор:адрес выдачи%", contract.FromFilial?.Address ?? "");
                    rs.Replace("%договор:пункт выдачи%", contract.FromFilialTitle ?? "");
                    rs.Replace("%договор:номер пункта выдачи%", contract.FromFilial?.Phone ?? "");

                    // Return-point address and phone come from contract.Filial, while the return
                    // point's name comes from ToFilialTitle.
                    rs.Replace("%договор:адрес приема%", contract.Filial.Address ?? "");
                    rs.Replace("%договор:пункт приема%", contract.ToFilialTitle ?? "");
                    rs.Replace("%договор:номер пункта приема%", contract.Filial.Phone ?? "");

                    // Takes one string snapshot so the five Contains checks below do not each
                    // rebuild the text.
                    var ts = rs.ToString();

                    // The checks leave out the surrounding % signs, so any text containing one of
                    // these sum names triggers the calculator lookup. The costly GetLastOpenedInfo
                    // call is skipped when no sum is requested.
                    if (ts.Contains("договор:сумма аренды") || ts.Contains("договор:сумма допов") || ts.Contains("договор:сумма аренда+допы") || ts.Contains("договор:сумма залога") || ts.Contains("договор:сумма аренда+допы+залог"))
                    {
                        //используем последний калькулятор так как именно он хранит нужные нам данные, мы здесь опрашиваем актуальную на текущий момент стоимость
                        var k = contract.GetLastOpenedInfo(null, null);
                        // When no calculator info is returned, all five sum placeholders stay in
                        // the text unreplaced.
                        if (k != null)
                        {
                            // Example: rent 10000, extras 2500 and deposit 5000 render as 10000,
                            // 2500, 12500 for rent plus extras, 5000, and 17500 for the full
                            // total.
                            var rent = k.ServicesSumWithotAddServices;
                            rs.Replace("%договор:сумма аренды%", rent.FormatSumm());

                            var addServices = k.AddServices;
                            rs.Replace("%договор:сумма допов%", addServices.FormatSumm());
                            // The combined sums are computed here from the two parts rather than
                            // read from the calculator, so they always equal the sum of the parts
                            // just rendered.
                            rs.Replace("%договор:сумма аренда+допы%", (rent + addServices).FormatSumm());

                            var deposit = k.DepositSum;
                            rs.Replace("%договор:сумма залога%", deposit.FormatSumm());
                            rs.Replace("%договор:сумма аренда+допы+залог%", (deposit + rent + addServices).FormatSumm());
                        }
                    }

                    // The vehicle placeholders are replaced only when the contract has vehicle
                    // info. Otherwise they stay in the text as they are.
                    if (contract.AutoInfo != null)
                    {
                        rs.Replace("%авто:инфо%", contract.AutoInfo.TitleSt ?? "");
                        // The make title and the make-model string both fall back to empty when
                        // the model or make data is missing.
                        rs.Replace("%авто:марка%", contract.AutoInfo.ModInfo?.Marka?.title ?? "");
                        rs.Replace("%авто:марка-модель%", contract.AutoInfo.ModInfo?.MarkaModelString ?? "");
                        rs.Replace("%авто:госномер%", contract.AutoInfo.GosNumber ?? "");
                    }
                }
            }

            // The caller receives the rendered text, with any placeholder that no branch handled
            // left as it was written.
            return rs.ToString();
        }


        /// <summary>
        /// Количество активных договоров клиента
        /// 
        /// StrategyType - ClientContractsCountRecalcStrategy
        /// </summary>
        /// <param name="tran">tran</param>
        /// <param name="clientId">идентификатор клиента</param>
        public static long ClientContractsCountRecalcStrategy(IDbTransaction tran, long clientId)
        {
            // Starts from the shared client filter in active mode: the client's main contracts
            // above Draft state, only the rent and repair types, and no ArchiveClosed contracts.
            Query filter = GetClientContractsFilter(clientId, false, true);

            // Adds one more state exclusion for state code 30 on top of the shared filter, so the
            // count can be lower than the number of contracts GetActualClientsContractsStrategy
            // returns.
            filter = filter.Condition((long)ItemProperties.BaseDogovorState, SearchSign.Except, 30L);

            // The count runs in the given transaction, so it sees uncommitted changes made earlier
            // in that transaction.
            return new ContractItemsFactory().GetCountByFilter(filter, tran);
        }

        /// <summary>
        /// Создает фильтр для выборки актуальных для клиента договоров
        /// </summary>
        /// <param name="clientId">идентификатор зиента</param>
        /// <returns>Query</returns>
        public static Query GetClientContractsFilter(long clientId, bool loadParentContracts, bool onlyRentAndRepairmant, string orderProperty = null, SortModes? orderDirection = null)
        {
            // Every condition below is chained onto this query and the result is assigned back, so
            // each condition narrows the same filter.
            var filter = new ContractItemsFactory().CreateNewFilter() as Query;

            // Restricts the filter to contracts whose client property equals clientId.
            filter = filter.Condition((long)ItemProperties.ContractClientId, SearchSign.Equal, clientId);
            // Comparing against Draft's numeric value with Greater drops drafts and every state
            // numbered below them.
            filter = filter.Condition((long)ItemProperties.BaseDogovorState, SearchSign.Greater, (long)DogovorState.Draft);
            filter = filter.Condition(nameof(XPContract.BaseDogovorId), SearchSign.Diapason, 0); //загружаем только основные договоры
            // When true, only the Regular and Repair base types pass. Balance recalculation calls
            // with false, so it also sees other contract types.
            if (onlyRentAndRepairmant)
            {
                //фильтруем только по договорам типам аренды и ремонтов
                filter = filter.Condition(nameof(XPContract.XPContractBaseType), SearchSign.InList, new List<long> { (long)XPContractBaseTypes.Regular, (long)XPContractBaseTypes.Repair });
            }

            // loadParentContracts false excludes ArchiveClosed contracts, and true keeps them.
            // Nothing else depends on this flag.
            if (!loadParentContracts)
            {
                filter = filter.Condition((long)ItemProperties.BaseDogovorState, SearchSign.Except, (long)DogovorState.ArchiveClosed);
            }

            // Sorting is applied only when both a property name and a direction are given.
            // Otherwise the query keeps the factory's default order.
            if (!string.IsNullOrEmpty(orderProperty) && orderDirection.HasValue)
            {
                // Builds one sort rule from the name: ASC maps to SortOrder.ASC, and any other
                // SortModes value maps to DESC. The third tuple item is passed as -1.
                filter = BaseObjectHelper.ApplySortingCommon(filter, new List<Tuple<string, int, int>>() { new Tuple<string, int, int>(orderProperty, orderDirection.Value == SortModes.ASC ? (int)SortOrder.ASC : (int)SortOrder.DESC, -1) }) as Query;
            }

            // The query is returned unexecuted, so callers can add conditions, count it or load
            // it.
            return filter;
        }

        /// <summary>
        /// Получение актуальных для клиента договоров
        /// </summary>
        /// <param name="clientId">идентификатор зиента</param>
        /// <returns>List<BaseDogovor></returns>
        public static List<BaseDogovor> GetActualClientsContractsStrategy(long clientId, bool loadParentContracts, string orderProperty, SortModes? orderDirection, IDbTransaction tran)
        {
            // Loads the whole result into a list within tran, using the rent-and-repair-only form
            // of the shared filter.
            return new ContractItemsFactory().GetByFilter(GetClientContractsFilter(clientId, loadParentContracts, true, orderProperty, orderDirection), tran).ToList();
        }

        // Привязка звонка клиента к его актуальным договорам
        public static List<IBaseObject> PhoneCallBindingStrategy(ClientInfo client, IDbTransaction tran)
        {
            // A null client becomes client id -1 for the query. ArchiveClosed contracts are
            // excluded and no sort is applied.
            return GetActualClientsContractsStrategy(client?.ID ?? -1, false, null, null, tran).Cast<IBaseObject>().ToList();
        }

        /// <summary>
        /// Отбор открытых договоров из переданного списка
        /// </summary>
        /// <param name="currentContracts">договоры</param>
        /// <returns>List<BaseDogovor></returns>
        public static List<BaseDogovor> GetDefoltContractsContractsStrategy(List<BaseDogovor> currentContracts)
        {
            // Returns a new empty list for null or empty input, so callers never receive null.
            var contracts = new List<BaseDogovor>();
            if (currentContracts != null && currentContracts.Count > 0)
            {
                // Keeps only contracts in Opened state. The input list itself is not changed.
                contracts = currentContracts.Where(x => x.State == DogovorState.Opened).ToList();
            }
            return contracts;
        }
        /// <summary>
        /// Differs from GetActualClientsContractsStrategy only by passing false for the type
        /// restriction, so balance recalculation covers main contracts of every base type.
        /// </summary>
        public static List<BaseDogovor> GetActualClientsContractsForRecalcBalanceStrategy(long clientId, bool loadParentContracts, string orderProperty, SortModes? orderDirection, IDbTransaction tran)
        {
            // Loads the whole result into a list within the given transaction.
            return new ContractItemsFactory().GetByFilter(GetClientContractsFilter(clientId, loadParentContracts, false, orderProperty, orderDirection), tran).ToList();
        }

        /// <summary>
        /// Получение актуальных для клиента договоров из модуля "Мои договоры"
        /// </summary>
        /// <param name="clientId">идентификатор зиента</param>
        /// <returns>List<BaseContractModuleDto></returns>
        public static List<BaseContractModuleDto> GetActualClientsContractsDtoStrategy(long clientId, bool loadParentContracts, string orderProperty, SortModes? orderDirection)
        {
            // Reads through the DTO factory rather than the contract factory, without a
            // transaction.
            var repository = new BaseXPContractModuleDtoItemsFactory();
            // The shared filter is passed with an empty second argument. OfType drops any returned
            // item that is not a BaseContractModuleDto instead of failing on it.
            return (repository.GetByFilter(GetFilterForActualClientContractsDtoStrategy(clientId, loadParentContracts, orderProperty, orderDirection), "")).OfType<BaseContractModuleDto>().ToList();
        }

        /// <summary>
        /// Получение условий выборки для получения актуальных для клиента договоров из модуля "Мои договоры"
        /// </summary>
        /// <param name="clientId">идентификатор зиента</param>
        /// <returns>Query</returns>
        public static Query GetFilterForActualClientContractsDtoStrategy(long clientId, bool loadParentContracts, string orderProperty, SortModes? orderDirection)
        {
            // Delegates with the rent-and-repair restriction on, so the DTO list and
            // GetActualClientsContractsStrategy select the same contracts for the same arguments.
            return GetClientContractsFilter(clientId, loadParentContracts, true, orderProperty, orderDirection);
        }

        /// <summary>
        /// Получение договора для модуля "Мои договоры" по его идентификатору
        /// </summary>
        /// <param name="contractId">идентификатор договора</param>
        /// <returns>BaseContractModuleDto</returns>
        public static BaseContractModuleDto GetContractsDtoById(long contractId)
        {
            // The id filter is built by ContractItemsFactory but run against the DTO factory.
            var repository = new BaseXPContractModuleDtoItemsFactory();

            // The hard cast throws InvalidCastException if the factory returns an object that is
            // not a BaseContractModuleDto.
            return (BaseContractModuleDto)repository.GetById(new ContractItemsFactory().CreateFilterById(contractId), "");
        }

        /// <summary>
        /// Стратегия инфо из последней доплаты
        /// </summary>
        /// <param name="paydCalculations">платежи</param>
        /// <returns>CalculationInfo</returns>
        public static CalculationInfo GetOverPaymentCalculationInfo(List<CalculationInfo> paydCalculations)
        {
            // Remains null when the list is empty, so the method returns null for no payments.
            CalculationInfo calc = null;

            // Calculations of the default-services type take precedence. Others are considered
            // only when none of that type exist.
            var defaultCalculations = ProkatMoneyInfo.GetCalculationsByType(paydCalculations, ContractServiceTypes.DefaultServices);
            if (defaultCalculations.Count > 0)
            {
                // Takes the one with the latest AccountingDate. Among equal dates,
                // OrderByDescending is stable, so the earliest one in the input wins.
                calc = defaultCalculations.OrderByDescending(x => x.AccountingDate).FirstOrDefault();
            }
            else
            {
                // Fallback when no default-services calculation exists: the latest calculation of
                // any type.
                calc = paydCalculations.OrderByDescending(x => x.AccountingDate).FirstOrDefault();
            }

            return calc;
        }

        /// <summary>
        /// Входит ли категория в перечень категорий доступных для вторичных объектов
        /// </summary>
        /// <param name="categoryTitle">название категории</param>
        /// <param name="categoryId">идентификатор категории</param>
        public static bool IsAviableSecondaryObjectForPayment(string categoryTitle, long categoryId, IDbTransaction transaction)
        {
            // Works as an exclusion list. Any category other than the eight listed is allowed as a
            // secondary object, and the deposit category is then checked on its own.
            if (categoryId != XL.Base.PaymentCategories.Config.PaysCategoryAcquiringCommission &&
                categoryId != XL.Base.PaymentCategories.Config.PaysCategoryClientsDeposit &&
                categoryId != PaysStandartCategories.ClientBalanceFlow &&
                categoryId != PaysStandartCategories.ClientDiscount &&
                categoryId != PaysStandartCategories.ContractPrepayment &&
                categoryId != PaysStandartCategories.DogovorDeposit &&
                categoryId != VehicleFinesConfig.Instance.CalculationCategoryId &&
                categoryId != VehicleFinesConfig.Instance.PaidTravelsCalculationCategoryId
            )
            {
                // Any category outside the excluded set is allowed.
                return true;
            }
            else if (categoryId == PaysStandartCategories.DogovorDeposit)
            {
                //если категория залога то проверяем что отмечато что залоги привязываются к договорам
                if (XL.Base.Money.Config.LinkSecondaryObjectWithDeposit == "1")
                    return true;
            }

            // The other excluded categories, and deposits while the setting is off, are not
            // allowed.
            return false;
        }

        /// <summary>
        /// Обработка важных событий при исполнении задачи
        /// </summary>
        /// <param name="task">задача</param>
        /// <param name="primaryObject">первичный объект</param>
        /// <param name="secondaryObject">вторичный объект</param>
        /// <param name="transaction">транзакция</param>
        public static void BusinessTaskUpdateReaction(BusinessTask task, IBaseObject primaryObject, IBaseObject secondaryObject, IDbTransaction transaction)
        {
        }

        /// <summary>
        /// Обработка события Обновление существующего клиента вручную
        /// </summary>
        /// <param name="client">клиент</param>
        public static void AfterClientManualUpdateStrategy(ClientInfo client)
        {
        }

        /// <summary>
        /// Обработчик на Создание документов платежа
        /// </summary>
        /// <param name="userId">идентификатор пользователя</param>
        /// <param name="userName">имя пользователя</param>
        /// <param name="operation">операция</param>
        /// <param name="client">клиент</param>
        /// <param name="paymentContext">объект для которого необходимо создать документы платежа</param>
        /// <param name="forceCreateCashPointDocument">принудительно создать документы</param>
        /// <param name="updateData">обновить документы</param>
        /// <param name="transaction">транзакция</param>
        /// <returns>string</returns>
        public static string CreatePaymentDocumentsStrategy(long userId, string userName, Operation operation, ClientInfo client, IBaseObject paymentContext, bool forceCreateCashPointDocument = false, bool updateData = false, IDbTransaction transaction = null)
        {
            // The processor does all the work in the given transaction, and any exception it
            // throws reaches the caller. On success the handler always returns an empty string.
            new Money.CreatePaymentDocumentsProcessor().Execute(userId, userName, operation, client, paymentContext, forceCreateCashPointDocument, updateData, transaction);

            return "";
        }

        /// <summary>
        /// Обработчик на создание услуг после платежа
        /// </summary>
        /// <param name="message">данные платежа</param>
        /// <param name="transaction">транзакция</param>
        /// <returns>List<CalculationInfo></returns>
        public static List<CalculationInfo> CreateCalculationAfterPayment(CommonMetadata message, IDbTransaction transaction)
        {
            // Returns a new empty list on every call, so no calculations are created after a
            // payment by this handler.
            return new List<CalculationInfo>();
        }

        /// <summary>
        /// Обработчик на Обновление аналитики при Обработке платежей
        /// </summary>
        /// <param name="baseObject">основной объект</param>
        /// <param name="slaveObjects">подчиненные объекты</param>
        /// <param name="oldAccountDate">прежняя дата учета</param>
        /// <param name="transaction">транзакция</param>
        /// <returns>void</returns>
        public static void UpdatePaymentStatisticStrategy(IBaseObject baseObject, List<IBaseObject> slaveObjects, DateTime oldAccountDate, IDbTransaction transaction)
        {
            //если первичны объект договор или клиент сдела пересчет
            if (baseObject == null)
            {
                // Both guards run before anything is collected, so a missing object or transaction
                // fails with no statistics touched.
                throw new NullReferenceException("базовый объект не задан");
            }
            else if (transaction == null)
            {
                // A transaction is required because every statistic recalculation below runs
                // inside it.
                throw new NullReferenceException("не задана транзакция");
            }
            
            // Collects ids from payment slave links whose type is CalculationInfo. These ids are
            // then passed to the statistics factory as the contracts to recalculate.
            var contractIds = new List<long>();

            // The minimum system date marks the accounting date as not set. If baseObject is
            // neither an Operation nor a PayTask, it stays at that value and nothing is
            // recalculated, even if slave payments supplied ids.
            var accountingDate = DateTime2.MinSystemDate;

            //у переанного объекта может отличаться дата учета чтобы их сгруппировать
            if (baseObject is Operation mainOperation)
            {
                // An operation supplies only the accounting date. Its ids come from the slave
                // payments.
                accountingDate = mainOperation.AccountingDate;
            }
            else
            if (baseObject is PayTask mainPay)
            {
                // A PayTask base object contributes its own first and second slave links as well
                // as its date.
                if (mainPay.FirstSlaveObjectType == XL.Base.Common.BaseObjects.BaseObjectTypes.CalculationInfo)
                {
                    contractIds.Add(mainPay.FirstSlaveObjectId);
                }
                if (mainPay.SecondSlaveObjectType == XL.Base.Common.BaseObjects.BaseObjectTypes.CalculationInfo)
                {
                    contractIds.Add(mainPay.SecondSlaveObjectId);
                }

                accountingDate = mainPay.AccountingDate;
            }

            // Only PayTask slave objects are read. Any other slave type is skipped, and a null
            // list adds nothing.
            if (slaveObjects != null)
            {
                foreach (IBaseObject slaveObject in slaveObjects)
                {
                    if (slaveObject is PayTask pay)
                    {
                        if (pay.FirstSlaveObjectType == XL.Base.Common.BaseObjects.BaseObjectTypes.CalculationInfo)
                        {
                            contractIds.Add(pay.FirstSlaveObjectId);
                        }
                        if (pay.SecondSlaveObjectType == XL.Base.Common.BaseObjects.BaseObjectTypes.CalculationInfo)
                        {
                            contractIds.Add(pay.SecondSlaveObjectId);
                        }
                    }
                }
            }

            //если есть договора по которым надо сделать перерасчет
            if (contractIds.Count > 0 && accountingDate > DateTime2.MinSystemDate)
            {
                // Removes duplicates so a calculation that several payments point to is
                // recalculated only once. For example, ids [5, 7, 5] become [5, 7].
                contractIds = contractIds.Distinct().ToList();

                // One statistics factory instance serves every id in the loop.
                var so = new AutoStatistics.AutoStatisticsFactory();

                foreach (var contractId in contractIds)
                {
                    // Recalculates one calendar day: for an accounting date on day D at 15:30, the
                    // window runs from D 00:00 to D+1 00:00.
                    so.AddOrUpdateStatistic(contractId, accountingDate.Date, accountingDate.Date.AddDays(1), false, true, false, transaction, null);

                    //если в результате операции агрегата договора изменилась дата учета то необходимо пересчитать на старую дату
                    if (accountingDate.Date != oldAccountDate.Date && oldAccountDate != DateTime2.MinSystemDate)
                    {
                        // When the accounting date moved to another day, the old day is
                        // recalculated too, so figures are removed from the day the payment left.
                        // The sentinel check skips this when no old date was known.
                        so.AddOrUpdateStatistic(contractId, oldAccountDate.Date, oldAccountDate.Date.AddDays(1), false, true, false, transaction, null);
                    }
                }
            }
        }

        /// <summary>
        /// Обработчик на обновление заявки
        /// </summary>
        /// <param name="request">заявка</param>
        /// <param name="changedFields">измененные поля</param>
        /// <param name="tran">транзакция</param>
        public static void RequestUpdateStrategy(Request request, List<Field> changedFields, [NotNull] IDbTransaction tran)
        {
            // Reads the request's sales steps inside the transaction, and the booking field is
            // searched within them.
            var groups = request.GetSalesSteps(tran);

            // Takes the first field whose complex type is ContractSimpleInfo. If there is none, or
            // its value is of another type, the handler does nothing.
            var contractInfoField = groups.GetValuesByComplexFieldType(typeof(ContractSimpleInfo)).FirstOrDefault();
            if (contractInfoField?.ComplexValue is ContractSimpleInfo newContractInfo)
            {
                //зарезервировано
                ContractSimpleInfo oldContractInfo = (ContractSimpleInfo)contractInfoField.OldComplexValue;

                // One factory serves both releasing the old vehicle and reserving the new one.
                var vehicleFactory = new VehicleItemsFactory();

                //снятие с резерва
                if (oldContractInfo != null)
                {
                    // Releases the old vehicle only when it had a positive id that differs from
                    // the new one, for example old 10 and new 12. If the id is unchanged, the
                    // entry is rewritten further down instead.
                    if (oldContractInfo.Auto?.AutoId > 0 && oldContractInfo.Auto?.AutoId != newContractInfo?.Auto?.AutoId)
                    {
                        // The hard cast requires the loaded vehicle to be an XPAuto and throws
                        // otherwise.
                        var veh = (MELVANOR.Common.Auto.XPAuto)vehicleFactory.GetById(oldContractInfo.Auto.AutoId, tran);

                        var reservedInfo = veh.RequestReservedInfo;
                        // Removes every entry this request holds on the vehicle. Entries from
                        // other requests stay.
                        reservedInfo.RemoveAll(r => r.RequestId == request.ItemID);

                        // The edited list is assigned back to the property before Modify, so the
                        // saved vehicle carries it.
                        veh.RequestReservedInfo = reservedInfo;

                        // The release is saved in the same transaction as the rest of the request
                        // update.
                        vehicleFactory.Modify(veh, tran);
                    }
                }

                //зарезервирован
                if (request.State == RequestState.Finished)
                {
                    // A finished request frees its vehicle instead of reserving it. This check
                    // runs before the changed-fields test, so the release happens even when the
                    // booking field did not change.
                    if (newContractInfo.Auto?.AutoId > 0)
                    {
                        // Loads the vehicle currently in the booking, which is the one to free.
                        var veh = (MELVANOR.Common.Auto.XPAuto)vehicleFactory.GetById(newContractInfo.Auto.AutoId, tran);

                        var reservedInfo = veh.RequestReservedInfo;
                        // Drops this request's entries, leaving other requests' reservations on
                        // the vehicle.
                        reservedInfo.RemoveAll(r => r.RequestId == request.ItemID);

                        veh.RequestReservedInfo = reservedInfo;

                        vehicleFactory.Modify(veh, tran);
                    }
                    // Stops here so a finished request never gets a new reservation from the code
                    // below.
                    return;
                }

                //если информация о бронировании не менялась то не перепринимаем какие либо менения
                if (changedFields.FirstOrDefault(f => f.Code == contractInfoField.Code) == null)
                {
                    // When the booking field is not among the changed fields, the reservation is
                    // left as stored.
                    return;
                }

                // A booking without a vehicle id above zero adds no reservation. The old vehicle
                // may still have been released above.
                if (newContractInfo.Auto?.AutoId > 0)
                {
                    // Loads the booked vehicle to write the new or updated reservation onto it.
                    var veh = (MELVANOR.Common.Auto.XPAuto)vehicleFactory.GetById(newContractInfo.Auto.AutoId, tran);

                    var reservedInfo = veh.RequestReservedInfo;
                    // Removing this request's previous entries before adding keeps the vehicle at
                    // one entry per request after this step, even when only the dates changed.
                    reservedInfo.RemoveAll(r => r.RequestId == request.ItemID);

                    // The new entry copies the booking's date range and vehicle title, and always
                    // marks the contract type as Regular.
                    reservedInfo.Add(new ReservedJson() { AutoTitle = veh.TitleSt, AutoId = veh.ItemID, ReservFrom = newContractInfo.DateFrom, ReservTo  = newContractInfo.DateTo, RequestId = request.ItemID, ContractType = XPContractBaseTypes.Regular });

                    // Assigning the list back makes the following Modify save the new entry.
                    veh.RequestReservedInfo = reservedInfo;

                    // The new reservation is saved within the request update's transaction.
                    vehicleFactory.Modify(veh, tran);
                }
            }
        }

        /// <summary>
        /// Установка кастомных параметров объектов МО
        /// </summary>
        /// <param name="operation">операция</param>
        /// <param name="payments">платежи</param>
        /// <param name="calculations">услуги</param>
        /// <param name="transaction">транзакция</param>
        public static void SetCustomMoneyObjectsParams(Operation operation, List<PayTask> payments, List<CalculationInfo> calculations, IDbTransaction transaction)
        {
            //Если выполняется перемещение средств между кассами, то описание операции пишется как "перемещение средств с (касса откуда) на (касса куда)",
            //а описание платежей - "перевод с (касса откуда)" и "перевод на (касса куда)".
            //Для сотрудника, от которого получены средства, подставляется сотрудник, в кассу которого зачислены средства.
            //! Операции с эквайрингом не трогаем! 

            if (XL.Base.Config.RegKey == "8461f7f1-0281-4ef4-97c8-db4ff8e7048c" && operation != null && operation.OperationType == OperationTypes.MoneyInOut)
            {
                // A null payment list skips everything, including the operation description.
                if (payments != null)
                {
                    // Filled by the first loop. With several matching payments in one direction,
                    // the last one's label wins.
                    string from = "";
                    string to = "";
                    foreach (var payment in payments)
                    {
                        //если тип кассового док, то формируем текст
                        if (payment.SourceTypeId == 0 || payment.SourceTypeId == (long)PaymentDocumentTypes.SalesCashPoint || payment.SourceTypeId == (long)PaymentDocumentTypes.RepairCashPoint || payment.SourceTypeId == (long)PaymentDocumentTypes.ADYDocument)
                        {
                            // Only three filial ids produce a label, and any other filial leaves
                            // it empty. For two of them the Plus and Minus forms differ in Russian
                            // grammatical case, to fit after "с" (from) and "на" (to) in the texts
                            // built below.
                            string city = "";
                            switch (payment.FilialId)
                            {
                                case 1: city = "РП"; break;
                                case 45: city = payment.Direction == MoneyDirection.Plus ? "Парка Победы" : "Парк Победы"; break;
                                case 47: city = payment.Direction == MoneyDirection.Plus ? "Щукинской" : "Щукинскую"; break;
                            }

                            //для приходящего перевода добавляем текст "Перевод на "
                            if (payment.Direction == MoneyDirection.Minus)
                            {
                                // A Minus payment's label becomes the destination. When the linked
                                // worker differs from the owner, ownership moves to the linked
                                // worker.
                                to = city;
                                if (payment.LinkedWorkerId != payment.OwnerId)
                                {
                                    payment.OwnerId = payment.LinkedWorkerId;
                                    payment.OwnerTitle = payment.LinkedWorkerName;
                                }
                            }
                            //для уходящего перевода добавляем текст "Перевод с " 
                            else if (payment.Direction == MoneyDirection.Plus)
                            {
                                // A Plus payment's label becomes the source.
                                from = city;
                            }
                        }
                    }

                    // Second pass: every payment, not only the cash-document ones, gets a text
                    // once the matching label is known.
                    foreach (PayTask payment in payments)
                    {
                        // Minus payments are described as a transfer from the source label, and
                        // Plus payments as a transfer to the destination label.
                        if (payment.Direction == MoneyDirection.Minus && from != "")
                        {
                            payment.MoneyDescription = "перевод с " + from;
                        }
                        else if (payment.Direction == MoneyDirection.Plus && to != "")
                        {
                            payment.MoneyDescription = "перевод на " + to;
                        }

                        // Annotation is copied from MoneyDescription for every payment, including
                        // payments whose description was left as it was.
                        payment.Annotation = payment.MoneyDescription;
                    }

                    //кастомно корректируем описание операции перемещения
                    if (from != "" && to != "")
                    {
                        // The operation text and comment are rewritten only when both a source and
                        // a destination label were found. Otherwise the in-memory changes to the
                        // payments are not saved by this method.
                        operation.MoneyDescription = "перемещение средств с " + from + " на " + to;
                        operation.OperationComment = operation.MoneyDescription;

                        // A failed operation update throws before any payment is saved. The
                        // caller's transaction then holds a partial change for its owner to roll
                        // back.
                        if (!operation.Update(transaction))
                        {
                            throw new Exception("ошибка обновления операции при установке кастомного описания");
                        }

                        foreach (PayTask payment in payments)
                        {
                            // Each payment is saved in turn, and the first failure throws and
                            // stops the rest.
                            if (!payment.Update(transaction))
                            {
                                throw new Exception("ошибка обновления платежа при установке кастомного комментария");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Обработчик на специфичные установки в заявке
        /// </summary>
        /// <param name="request">Заявка</param>
        /// <param name="inputRequest">Входящие данные</param>
        /// <param name="client">Клиент</param>
        /// <param name="transaction">Транзакция</param>
        public static void SetRequestFieldsStrategy(Request request, XL.Base.WebHelpers.Requests.InputRequest inputRequest, ClientInfo client, IDbTransaction transaction)
        {
            //Автоматическое определение регионального представительства
            if (XL.Base.Config.RegKey == "e7e20ad6-0889-4d99-b729-e3661fc3aeaf")
            {
                // Runs only for one installation key, and reads the request's sales steps inside
                // the transaction.
                var steps = request.GetSalesSteps(transaction);

                // Looks up the field "gorod" first. The "city" field is used only when "gorod"
                // gives null.
                object cityValue = steps.GetValueByFieldCode("gorod", false);
                //резерв если название поля отличается от названия поля для клиента
                if (cityValue == null) cityValue = steps.GetValueByFieldCode("city", false);

                // A null value, or one whose text is empty, leaves the request's filial unchanged.
                if (cityValue != null && !string.IsNullOrEmpty(cityValue.ToString()))
                {
                    // Lowercasing and trimming both sides makes the match ignore case and edge
                    // spaces. For example, " Kazan " matches a filial whose City is "kazan".
                    var city = cityValue.ToString().ToLower().Trim();
                    // The first filial in the buffer with a matching city wins when several share
                    // it.
                    var filial = XL.Base.Filials.Config.FilialsBuffer.Values.FirstOrDefault(x => x.City.ToLower().Trim() == city);

                    if (filial != null)
                    {
                        // Only FilialId is set here. Saving the request is left to the caller.
                        request.FilialId = filial.ID;
                    }
                }
            }
            //Установка признака пользователя мобильного приложения по заявке из мобильного приложения
            else if (XL.Base.Config.RegKey == "ef5352e6-e971-4032-a146-72f24ca55495" && request.Source == "Приложение")
            {
                //клиент явялется пользователем мобильного приложения
                if (client != null && !client.MobileAppExists)
                {
                    // Runs only when the client exists and is not yet flagged, so the update is
                    // never repeated.
                    try
                    {
                        // The flag is set before Update. If Update throws, the exception is caught
                        // and ignored, the request continues, and the in-memory client still reads
                        // true.
                        client.MobileAppExists = true;
                        client.DBItem.Update(transaction);
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Обработчик на пересчет взаимозачетного баланса клиента
        /// </summary>
        /// <param name="clientId">идентификатор клиента</param>
        /// <param name="balance">баланс</param>
        ///  <param name="accountBalance">баланс взаиморасчетов</param>
        /// <param name="transaction">транзакция</param>
        public static void RecalcClientBalanceStrategy(long clientId, decimal balance, decimal accountBalance, IDbTransaction transaction)
        {
            // This is the property id of the contract's client reference, used to pick which
            // contracts rows to update.
            long propertyTypeId = (long)ItemProperties.ContractClientId;

            // Property ids come from the core schema for the contract type, and each becomes a
            // column name of the form property_1_{id}.
            long property = CoreValues.GetPropertyId((long)BaseObjectTypes.Dogovor, ItemProperties.ClientBalanceSt.ToString());
            long accountBalanceProperty = CoreValues.GetPropertyId((long)BaseObjectTypes.Dogovor, ItemProperties.ClientAccountBalanceSumSt.ToString());
            // A missing balance property throws before any SQL runs, so neither table is changed.
            if (property <= 0)
            {
                throw new Exception("Свойство " + ItemProperties.ClientBalanceSt.ToString() + " не найдено в договорах");
            }

            // Writes both balances to every contracts row whose client column equals clientId. The
            // two amounts go in as SQL parameters. The property ids and the client id are numbers
            // placed into the text.
            var cbSqlQuery = new SqlCommand($"update items_16 set property_1_{property} = @balance, property_1_{accountBalanceProperty} = @accountBalance where property_1_{propertyTypeId} = {clientId}", (SqlConnection)transaction.Connection);
            // The command joins the caller's transaction. Its connection and transaction must be
            // the SqlClient types, or these casts throw InvalidCastException.
            cbSqlQuery.Transaction = (SqlTransaction)transaction;
            cbSqlQuery.Parameters.AddWithValue("@balance", balance);
            cbSqlQuery.Parameters.AddWithValue("@accountBalance", accountBalance);
            // The contracts update runs first. If the vehicle step below throws, the contracts
            // change stays in the transaction for its owner to roll back.
            cbSqlQuery.ExecuteNonQuery();


            // Vehicles are matched by their current client property, not by the contracts' client
            // property.
            propertyTypeId = CoreValues.GetPropertyId((long)BaseObjectTypes.Avto, ItemProperties.CurrentClientId.ToString());
            property = CoreValues.GetPropertyId((long)BaseObjectTypes.Avto, ItemProperties.ClientBalanceSt.ToString());
            if (property <= 0)
            {
                // The vehicle-side balance property is checked separately, after the contracts
                // have already been updated.
                throw new Exception("Свойство " + ItemProperties.ClientBalanceSt.ToString() + " не найдено в автомобилях");
            }

            // Vehicles get only the plain balance. The mutual-settlement balance is written to
            // contracts only.
            var avSqlQuery = new SqlCommand($"update items_12 set property_1_{property} = @balance where property_1_{propertyTypeId} = {clientId}", (SqlConnection)transaction.Connection);
            avSqlQuery.Transaction = (SqlTransaction)transaction;
            avSqlQuery.Parameters.AddWithValue("@balance", balance);

            // Updates every vehicle whose current client is this client. With none, zero rows
            // change and no error occurs.
            avSqlQuery.ExecuteNonQuery();
        }

        /// <summary>
        /// Инициализация кастомных процессоров модуля МО
        /// </summary>
        public static void InitCustomWebApi()
        {
            //Получение всех договоров клиента
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.BasicClientInputDto, Params.GetClientContractsOutputDto, XPClientApi>(0, "GetClientContracts", "GetClientContracts");
            //Получение всех штрафов клиента
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.BasicClientInputDto, Params.GetClientFinesOutputDto, XPClientApi>(0, "GetClientFines", "GetClientFines");
            //Получение картинок штрафа
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.SimpleObjectInputDto, List<string>, XPClientApi>(0, "GetClientFineImages", "GetClientFineImages");
            //Получение объектов фотографий штрафа
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.SimpleObjectInputDto, List<XL.Base.Services.VehicleFinesServices.Shtrafovnet.Dto.Picture>, XPClientApi>(0, "GetClientFineImagesObjects", "GetClientFineImagesObjects");
            //Получение полной информации о штрафе
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.SimpleObjectInputDto, V0Dto.FineDto, XPClientApi>(0, "GetClientFine", "GetClientFine");
            //Получение информации о штрафе по данным ответа геовизора
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.BasicClientInputDto, List<V0Dto.GeoVisorDto>, XPClientApi>(0, "GetClientGeovisorFines", "GetClientGeovisorFines");
            //Получение полной информации о договоре аренды
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.SimpleObjectInputDto, Params.GetContractInfoOutputDto, XPClientApi>(0, "GetContractInfo", "GetContractInfo");
            //Получение полной информации по акту ПТО
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.SimpleObjectInputDto, Params.GetActInfoOutputDto, XPClientApi>(0, "GetActInfo", "GetActInfo");
            //Подтверждение по извещению о повреждениях
            CommonApi.RegProc<Params.AcceptActInputDto, VoidRequestParams, XPClientApi>(0, "AcceptAct", "AcceptAct");
            //Расчет стоимости продления
            CommonApi.RegProc<Params.ContractExtend.ContractExtendInputDto, Params.ContractExtend.CalculateContractExtendOutputDto, XPClientApi>(0, "CalculateContractExtend", "CalculateContractExtend");
            //Продление договора
            CommonApi.RegProc<Params.ContractExtend.ContractExtendInputDto, Params.ContractExtend.ContractExtendOutputDto, XPClientApi>(0, "ContractExtend", "ContractExtend");


            //Добавление заявки на проверку
            CommonApi.RegProc<Params.AddVerificationRequestInputDto, SimpleOutputDto, XPClientApi>(0, "AddVerificationRequest", "AddVerificationRequest");
            //Добавление заявки на аренду
            CommonApi.RegProc<Params.AddRentRequestInputDto, SimpleOutputDto, XPClientApi>(0, "AddRentRequest", "AddRentRequest");
            //Получение списка заявок
            CommonApi.RegProc<Params.GetRentRequestInputDto, List<V0Dto.RentRequestInfoOutputDto>, XPClientApi>(0, "GetRentRequests", "GetRentRequests");
            //Получение списка заявок по id
            CommonApi.RegProc<JsonRpc.SimpleIdsInputDto, List<V0Dto.RentRequestInfoOutputDto>, XPClientApi>(500, "GetRentRequestsByIds", "GetRentRequestsByIds");
            //Получение полной информации о заявки
            CommonApi.RegProc<JsonRpc.V0.Dto.Params.SimpleObjectInputDto, V0Dto.RentRequestInfoOutputDto, XPClientApi>(0, "GetRentRequestInfo", "GetRentRequestInfo");
            //Расчет стоимости аренды
            CommonApi.RegProc<Params.CalcRentContractInputDto, V0Dto.RentCalculatorResultDTO, XPClientApi>(0, "CalcRentContract", "CalcRentContract");

            #region Работа с object explorer и модулем "Мои договоры" новый механизм работы
            //Загрузка списка договоров для модуля "Мои договоры" и object explorer
            CommonApi.RegProc<JsonRpc.V100.Core.GetCoreModuleObjectsDtoRequest, MELVANOR.Common.IntegrationApi.V100.Contracts.GetBaseXPContractsModuleResponceDto, XPModulesApi>(100, "GetBaseXPContractsModule", "GetBaseXPContractsModule");

            //Загрузка списка ремонтов для модуля "Мои ремонты
            CommonApi.RegProc<JsonRpc.V100.Core.GetCoreModuleObjectsDtoRequest, MELVANOR.Common.IntegrationApi.V100.Contracts.GetRepairsModuleResponceDto, XPModulesApi>(100, "GetXPRepairsModule", "GetXPRepairsModule");
            #endregion

            #region Работа с договорами
            //Проверка договора
            CommonApi.RegProc<ValidateObjectInputParams, ValidationSummary, XPContractUtilsApi>(100, "XPContractUtilsApi.Validate", "Validate");
            //Получение конфликтующих договоров
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.GetConflictedContractsOutputDto, XPContractUtilsApi>(100, "XPContractUtilsApi.GetConflictedContracts", "GetConflictedContracts");
            //Получение конфликтующих договоров при закрытии
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.GetConflictedContractsOutputDto, XPContractUtilsApi>(100, "XPContractUtilsApi.GetConfilctedCloseContracts", "GetConfilctedCloseContracts");
            //Получение предупреждений при сохранении договора
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.GetSaveContractWarningsDto, XPContractUtilsApi>(100, "XPContractUtilsApi.GetSaveContractWarnings", "GetSaveContractWarnings");
            //Расчет стоимости аренды
            CommonApi.RegProc<ValidateObjectInputParams, Money.RentCalculatorResult, XPContractUtilsApi>(100, "XPContractUtilsApi.GetRentCalculation", "GetRentCalculation");
            //Получение договоров доставки, измененных вручную
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.GetManuallyChangedDeliveryContractsOutputDto, XPContractUtilsApi>(100, "XPContractUtilsApi.GetManuallyChangedDeliveryContracts", "GetManuallyChangedDeliveryContracts");

            //Проверка договора
            CommonApi.RegProc<ValidateObjectInputParams, ValidationSummary, XPContractApi>(100, "XPContractApi.Validate", "Validate");
            //Продление договора
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.ExtendContractOutputDto, XPContractApi>(100, "XPContractApi.ExtendContract", "ExtendContract");
            //Закрытие договора
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.CloseContractOutputDto, XPContractApi>(100, "XPContractApi.CloseContract", "CloseContract");
            //Отмена закрытия договора
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, XPContractApi>(100, "XPContractApi.CancelClosedContract", "CancelClosedContract");
            //Обновление договора
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, XPContractApi>(100, "XPContractApi.UpdateContract", "UpdateContract");
            //Перенос договора в архив
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.CloseContractOutputDto, XPContractApi>(100, "XPContractApi.MoveToArchiv", "MoveToArchiv");
            //Установка ожидаемого действия клиента
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, XPContractApi>(100, "XPContractApi.SetExpectedClientAction", "SetExpectedClientAction");
            //Смена клиента
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, XPContractApi>(100, "XPContractApi.ChangeClient", "ChangeClient");
            //Установка комментария клиента
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, XPContractApi>(100, "XPContractApi.SetClientComment", "SetClientComment");
            //Сохранение договора
            CommonApi.RegProc<ValidateObjectInputParams, JsonRpc.V100.ExtendBaseObjectDto, XPContractApi>(100, "XPContractApi.SaveContract", "SaveContract");

            //Проверка денежных операций договора
            CommonApi.RegProc<ValidateObjectInputParams, ValidationSummary, XPContractMoneyApi>(100, "XPContractMoneyApi.Validate", "Validate");
            //Перемещение денежных средств
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, XPContractMoneyApi>(100, "XPContractMoneyApi.Move", "Move");

            //Проверка доставки
            CommonApi.RegProc<ValidateObjectInputParams, ValidationSummary, DeliveryApi>(100, "DeliveryApi.Validate", "Validate");
            //Добавление доставки
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, DeliveryApi>(100, "DeliveryApi.AddDelivery", "AddDelivery");
            //Очистка доставки
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, DeliveryApi>(100, "DeliveryApi.ClearDelivery", "ClearDelivery");
            #endregion

            #region Работа с актами
            //Проверка акта
            CommonApi.RegProc<ValidateObjectInputParams, ValidationSummary, ActApi>(100, "ActApi.Validate", "Validate");
            //Сохранение акта
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.SaveActOutputDto, ActApi>(100, "ActApi.SaveAct", "SaveAct");
            //Сохранение черновика акта
            CommonApi.RegProc<ValidateObjectInputParams, V100Dto.SaveActOutputDto, ActApi>(100, "ActApi.SaveDraftAct", "SaveDraftAct");
            //Очистка акта
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, ActApi>(100, "ActApi.ClearAct", "ClearAct");
            //Удаление акта
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, ActApi>(100, "ActApi.DeleteAct", "DeleteAct");
            //Создание периодического акта
            CommonApi.RegProc<ValidateObjectInputParams, string, ActApi>(100, "ActApi.CreatePeriodicAct", "CreatePeriodicAct");
            //Создание акта подготовки
            CommonApi.RegProc<ValidateObjectInputParams, string, ActApi>(100, "ActApi.CreatePrepareAct", "CreatePrepareAct");
            //Сохранение акта подготовки
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, ActApi>(100, "ActApi.SavePrepareAct", "SavePrepareAct");
            #endregion

            #region Работа с автомобилями
            //Проверка автомобиля
            CommonApi.RegProc<ValidateObjectInputParams, ValidationSummary, XPAutoApi>(100, "XPAutoApi.Validate", "Validate");
            //Установка цен на повреждения деталей
            CommonApi.RegProc<ValidateObjectInputParams, VoidRequestParams, XPAutoApi>(100, "XPAutoApi.SetDetailDamagePrices", "SetDetailDamagePrices");
            #endregion

            #region Серверное API
            //Создание или изменение модели автомобиля
            CommonApi.RegProc<AutoModel.Dto.UpdateAutoModelDtoInput, JsonRpc.V500.CreateOrUpdateResult, XPServerApi>(500, XPApiMethods.ModifyOrAddAutoModel, "CreateOrUpdateAutoModel");
            //Получение всех моделей автомобилей
            CommonApi.RegProc<string, IEnumerable<AutoModelDtoShort>, XPServerApi>(500, XPApiMethods.GetAllAutoModels, "GetAutoModels");
            //Получение всех моделей автомобилей с полными данными
            CommonApi.RegProc<string, IEnumerable<AutoModelDto>, XPServerApi>(500, XPApiMethods.GetAllAutoModelsFull, "GetAutoModelsFull");
            //Получение модели автомобиля по идентификатору
            CommonApi.RegProc<AutoModelSearchParamsDto, AutoModelDto, XPServerApi>(500, XPApiMethods.GetAutoModelById, "GetAutoModelById");
            //Получение краткой информации о модели автомобиля по идентификатору
            CommonApi.RegProc<AutoModelSearchParamsDto, AutoModelDtoShort, XPServerApi>(500, XPApiMethods.GetAutoModelShortById, "GetAutoModelShortById");
            //Создание или изменение тарифа
            CommonApi.RegProc<TarifDto, JsonRpc.V500.CreateOrUpdateResult, XPServerApi>(500, XPApiMethods.ModifyOrAddTarif, "CreateOrUpdateTarif");
            //Получение договоров для списка модуля
            CommonApi.RegProc<GetContractsInputDto, IEnumerable<BaseXPContractModuleDto>, XPServerApi>(500, XPApiMethods.GetContractsForList, "GetContractsForModuleList");
            //Изменение формата названия автомобиля
            CommonApi.RegProc<string, JsonRpc.V500.CreateOrUpdateResult, XPServerApi>(500, XPApiMethods.ChangeAutoTitleFormat, "ChangeAutoTitleFormat");
            //Синхронизация моделей автомобилей
            CommonApi.RegProc<string, BooleanResponse, XPServerApi>(500, XPApiMethods.SynchronizationAutoModels, "SynchronizationAutoModels");
            //Синхронизация одной модели автомобиля
            CommonApi.RegProc<AutoModel.Import.AutoModelImportDto, BooleanResponse, XPServerApi>(500, XPApiMethods.SynchronizationSingleAutoModel, "SynchronizationSingleAutoModel");
            //Обновление тарифов для всех автомобилей
            CommonApi.RegProc<VoidRequestParams, BooleanResponse, XPServerApi>(500, XPApiMethods.UpdateTarifsForAllAuto, "UpdateTarifsForAllAuto");
            //Получение автомобилей
            CommonApi.RegProc<VoidRequestParams, IEnumerable<V500Dto.AutoDto>, XPServerApi>(500, XPApiMethods.GetAutos, "GetAutos");
            //Поиск автомобилей
            CommonApi.RegProc<V500Dto.Params.SearchAutoInputDto, IEnumerable<long>, XPServerApi>(500, XPApiMethods.SearchAutos, "SearchAutos");
            //Поиск автомобилей с полными данными
            CommonApi.RegProc<V500Dto.Params.SearchAutoInputDto, IEnumerable<V500Dto.AutoDto>, XPServerApi>(500, XPApiMethods.SearchAutosWithFullAutoData, "SearchAutosWithFullAutoData");
            //Получение параметров фильтра
            CommonApi.RegProc<VoidRequestParams, V500Dto.Params.GetAutoFilterOutputDto, XPServerApi>(500, XPApiMethods.GetFilterParams, "GetFilterParams");
            //Получение занятых интервалов автомобиля
            CommonApi.RegProc<V500Dto.Params.GetAutoCalendarInputDto, List<V500Dto.AutoUsedIntervalDto>, XPServerApi>(500, "GetAutoUsedIntervals", "GetAutoUsedIntervals");
            //Получение календаря автомобиля
            CommonApi.RegProc<V500Dto.Params.GetAutoCalendarInputDto, List<Auto.RentDayInfo>, XPServerApi>(500, "GetAutoCalendar", "GetAutoCalendar");
            //Получение информации об автомобиле
            CommonApi.RegProc<ObjectRequestParams, V500Dto.AutoDto, XPServerApi>(500, XPApiMethods.GetAutoInfo, "GetAutoInfo");
            //Установка тарифа по умолчанию
            CommonApi.RegProc<V500Dto.Params.SetDefaultTarifInputDto, VoidRequestParams, XPServerApi>(500, "SetDefaultTarif", "SetDefaultTarif");
            #endregion
        }

        /// <summary>
        /// Инициализация кастомных процессоров проверки
        /// </summary>
        public static void InitCustomValidationProcessors()
        {
            //Validate для V100
            CommonApi.RegVals(100, "XPContractUtilsApi.Validate", XPContractUtilsApi.GetValidationProcessors());
            // Each key here must match the name given to RegProc in InitCustomWebApi for version
            // 100, so a validator attaches to the procedure that carries the same name.
            CommonApi.RegVals(100, "XPContractApi.Validate", XPContractApi.GetValidationProcessors());
            CommonApi.RegVals(100, "XPContractMoneyApi.Validate", XPContractMoneyApi.GetValidationProcessors());
            CommonApi.RegVals(100, "DeliveryApi.Validate", DeliveryApi.GetValidationProcessors());
            CommonApi.RegVals(100, "ActApi.Validate", ActApi.GetValidationProcessors());
            CommonApi.RegVals(100, "XPAutoApi.Validate", XPAutoApi.GetValidationProcessors());

            // Void validators are registered per version number. XPClientApi supplies two separate
            // sets, one for version 0 and one for version 500.
            CommonApi.RegVoidVals(0, XPClientApi.GetVoidValidationProcessors0());
            CommonApi.RegVoidVals(500, XPClientApi.GetVoidValidationProcessors500());
            CommonApi.RegVoidVals(100, XPModulesApi.GetVoidValidationProcessors());
            CommonApi.RegVoidVals(100, XPModulesApi.GetVoidValidationProcessors());
            CommonApi.RegVoidVals(100, XPContractUtilsApi.GetVoidValidationProcessors());
            CommonApi.RegVoidVals(100, XPContractApi.GetVoidValidationProcessors());
            CommonApi.RegVoidVals(100, ActApi.GetVoidValidationProcessors());
            //Validate для 500
            CommonApi.RegVoidVals(500, XPServerApi.GetVoidValidationProcessors());
        }

        /// <summary>
        /// Специфичная обработка в строковом представлении задачи
        /// </summary>
        /// <param name="task">Business task</param>
        /// <param name="primaryObject">Первичный объект</param>
        /// <param name="secondaryObject">Вторичный объект</param>
        /// <returns></returns>
        public static string InitCustomStringFromTask(BusinessTask task, IBusinessTask primaryObject, IBusinessTask secondaryObject)
        {
            // Only task types listed as delivery codes are handled. Every other task, and every
            // non-delivery primary object, yields an empty string.
            if (MELVANOR.Common.Auto.AutoHelper.GetDeliveryTaskCodes().Contains(task.TaskTypeCode))
            {
                if (primaryObject is DeliveryParentContract contract)
                {
                    // The "auto_delivery" code shows where the car is delivered. Every other
                    // delivery code shows the return address.
                    if (task.TaskTypeCode == "auto_delivery")
                    {
                        // Uses the display text of the contract's delivery address.
                        return contract.DeliveryAddressValue.DisplayAddress;
                    }
                    else
                    {
                        // Uses the display text of the contract's return address.
                        return contract.ReturnAddressValue.DisplayAddress;
                    }
                }
            }

            // An empty string tells the caller that no custom text applies.
            return "";
        }

        /// <summary>
        /// Обработчик на добавление дополнительной информации
        /// </summary>
        /// <param name="oldClientId">идентификатор старого клиента</param>
        /// <param name="cmdText">Команда в которую необходимо добавить обновление ссылки на клиента</param>
        /// <param name="newClient">данные нового клиента</param>
        public static string AppendUnionClientCmdText(string cmdText, long oldClientId, ClientInfo newClient)
        {
            // All three contract property ids must exist. Any missing one throws a plain
            // Exception, and cmdText is not extended.
            var propertyTypeId = CoreValues.GetPropertyId((long)BaseObjectTypes.Dogovor, ItemProperties.XPContractBaseType.ToString());
            if (propertyTypeId <= 0)
            {
                throw new Exception();
            }

            // The id of the column that stores the parent client's display name.
            var propertyTypeNameId = CoreValues.GetPropertyId((long)BaseObjectTypes.Dogovor, ItemProperties.ParentClientName.ToString());
            if (propertyTypeNameId <= 0)
            {
                throw new Exception();
            }

            // The id of the column that stores the parent client's id, used both to match rows and
            // as the target of the update.
            var propertyTypeClientId = CoreValues.GetPropertyId((long)BaseObjectTypes.Dogovor, ItemProperties.ParentClientId.ToString());
            if (propertyTypeClientId <= 0)
            {
                throw new Exception();
            }

            //основные договора договора над которыми происходит объединение обновляем ссылки
            cmdText += $";update items_{(long)BaseObjectTypes.Dogovor} set property_1_{propertyTypeClientId} = @newid, property_1_{propertyTypeNameId} = @newDisplayName where property_1_{propertyTypeId} = {(long)XPContractBaseTypes.OldParentContract} and property_1_{propertyTypeClientId} = @oldId ";

            // The appended statement starts with ";" so it runs after the caller's own text. It
            // gets its values through @newid, @newDisplayName and @oldId, which the command
            // running the text must bind. It changes only contracts of the OldParentContract type
            // that point to the old client.
            return cmdText;
        }

        /// <summary>
        /// Преобразование договоров в DTO для поиска в Архиве
        /// </summary>
        /// <param name="contracts">Найденные договора</param>
        /// <returns></returns>
        public static IEnumerable<BaseContractModuleDto> GetContractsDtoForSearch(IEnumerable<BaseDogovor> contracts)
        {
            // Select is lazy, so each contract is converted only when the caller enumerates the
            // result. Each element is cast to BaseXPContract with "as" before its ToModuleDto is
            // called.
            return contracts.Select((x) => { return (x as BaseXPContract).ToModuleDto(); });
        }

        /// <summary>
        /// Получение фабрики договора по коду модуля
        /// </summary>
        /// <param name="moduleId">код модуля</param>
        /// <returns>ContractItemsFactory</returns>
        public static ContractItemsFactory GetContractsItemsFactoryByModuleId(string moduleId)
        {
            // Matching is exact on the module id. Each known module gets a new factory instance on
            // every call.
            switch (moduleId)
            {
                // The general contracts module uses the BaseXPContract factory.
                case "BaseXPContractModule":
                    return new BaseXPContractItemsFactory();
                // The repairs module uses the repair contract factory.
                case "RepairsModule":
                    return new RepairmentContractItemsFactory();
                // The delivery module uses the delivery contract factory.
                case "DeliveryModule":
                    return new DeliveryContractItemsFactory();
            }

            // Any other module id returns null, so callers must check the result before using it.
            return null;
        }
        #endregion
    }
}
