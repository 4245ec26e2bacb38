/*
 * Serves integration API calls for car models, tariffs, contracts and vehicles by turning DTO
 * inputs into factory queries and saves, and turning the results back into DTOs. Most writes run
 * inside TransactionHelper.InTransaction, which hands the transaction object to every factory
 * call, while reads query the factories without one. Model synchronisation fetches a JSON list
 * over HTTP and keeps only one region. Each remaining entry goes through SyncModel into
 * CreateOrUpdateAutoModel, which can push model data onto the vehicles of that model. The vehicle
 * reads share GetAllAutosFromDb, and when EnableAPILog is "1" several of them log their input and
 * output. GetVoidValidationProcessors lists the method names that run without an assigned context.
 */
using A2.Libs;
using Atis.Aquilon2.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using XL.ARP.InterOp;
using XL.Base.AddServices;
using XL.Base.Auto;
using XL.Base.Common;
using XL.Base.Common.BaseObjects;
using XL.Base.Common.CoreLink;
using XL.Base.Common.Transactions;
using XL.Base.Common.Utils;
using XL.Base.Common.Utils.Enums;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Json;
using XL.Base.Dogovors;
using XL.Base.Flags;
using XL.Base.Security;
using XL.Base.Tarifs;
using XL.Base.UserLogs;
using XL.Base.WebHelpers.IntegrationApi.Common;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V500;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V500.Dto;
using MELVANOR.Common.AutoModel;
using MELVANOR.Common.AutoModel.Dto;
using MELVANOR.Common.AutoModel.Import;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.Contracts.Base.DTO;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using MELVANOR.Common.IntegrationApi.V500.Dto;
using MELVANOR.Common.Tarifs;
using XL.Base.Dictionaries;
using MELVANOR.Common.IntegrationApi.V500.Dto.Helpers;
using MELVANOR.Common.IntegrationApi.V500.Dto.Params;

namespace MELVANOR.Common.IntegrationApi.V500
{
    /// <summary>
    /// Серверный API-обработчик
    /// </summary>
    public class XPServerApi
    {

        #region models

        /// <summary>
        /// Creates a model when ModelData.Id is zero or less, otherwise loads it, then copies the
        /// DTO fields onto it and saves it. It can also push the model's data to every vehicle of
        /// that model, all in one transaction, and returns the model's ItemID. A null data or
        /// ModelData throws on first access inside the transaction.
        /// </summary>
        public CreateOrUpdateResult CreateOrUpdateAutoModel(UpdateAutoModelDtoInput data)
        {
            var factory = new AutoModelItemsFactory();

            var modelId = TransactionHelper.InTransaction(t =>
            {
                // An Id of zero or less means a new model, and any positive Id is resolved through
                // GetById.
                var model = data.ModelData.Id > 0
                    ? factory.GetById(data.ModelData.Id, t)
                    : factory.Create(t);


                // This finance-only branch needs both the flag and an existing Id; with the flag
                // set but Id 0, the new model still gets the full copy below. The branch leaves
                // class, ModInfo, flags, images, ExternalCode, IsActive and PrimaryInfo untouched.
                if (data.UpdateOnlyFinDataInModel && data.ModelData.Id > 0)
                {
                    model.Deposit = data.ModelData.Deposit;

                    // A null TarifIds sets Tarifs to null. Otherwise non-positive ids are dropped
                    // and each remaining id goes through TarifsFactory.GetTarif, so [3, 0, -1, 7]
                    // yields the tariffs for 3 and 7.
                    model.Tarifs = data.ModelData.TarifIds?
                        .Where(x => x > 0).Select(TarifsFactory.GetTarif).ToList();

                    model.DefaultPrice = data.ModelData.DefaultPrice;
                    model.Discount = data.ModelData.Discount;
                    model.TarifDiscountBeforeDate = data.ModelData.TarifDiscountBeforeDate;

                    model.DiscountApplyOnlyRentToday = data.ModelData.DiscountApplyOnlyRentToday;
                    model.ExcessMileageCost = data.ModelData.ExcessMileageCost;
                    model.IsNullDeposit = data.ModelData.IsNullDeposit;

                    model.MileageLimit = data.ModelData.MileageLimit;
                    model.MileageLimitOver = data.ModelData.MileageLimitOver;
                    model.MileageLimitOver2 = data.ModelData.MileageLimitOver2;

                    model.MilleageLimitOverPrice = data.ModelData.MilleageLimitOverPrice;
                    model.MilleageLimitOverPrice2 = data.ModelData.MilleageLimitOverPrice2;

                    model.CurrentCalculatedBonusPercent = data.ModelData.CurrentCalculatedBonusPercent;
                    model.CurrentCalculatedBonusPercentBeforeDate = data.ModelData.CurrentCalculatedBonusPercentBeforeDate;

                    model.AdditionalServices = data.ModelData.AdditionalServices;

                    model.CurrentCost = data.ModelData.CurrentCost;
                }
                else
                {
                    // Full copy: almost every field is overwritten from the DTO, so a caller must
                    // send the whole model and not just the changed fields.
                    model.AutoClassCode = data.ModelData.AutoClassCode;
                    model.AutoMethodOfUse = data.ModelData.AutoMethodOfUse;

                    model.ModInfo = data.ModelData.ModInfo;
                    model.AutoBodyWashCode = data.ModelData.AutoBodyWashCode;
                    model.AutoSalonWashCode = data.ModelData.AutoSalonWashCode;

                    model.FranchiseFull = data.ModelData.FranchiseFull;
                    model.FranchiseLite = data.ModelData.FranchiseLite;
                    model.Deposit = data.ModelData.Deposit;

                    model.Tarifs = data.ModelData.TarifIds?
                        .Where(x => x > 0).Select(TarifsFactory.GetTarif).ToList();

                    // Null Flags become an empty list rather than null.
                    model.Flags = data.ModelData.Flags?.ToList() ?? new List<FlagInfo>();
                    // When no image container is sent, a new one is created with the model object
                    // type and a new random Guid string as its id. The later Images assignment
                    // keeps this container because the DTO value is still null.
                    model.Images = data.ModelData.Images ?? new XL.Images.Dom.XImagesContainer
                    {
                        ObjectType = BaseObjectTypes.AutoModel.ToStringEx(),
                        ObjectId = Guid.NewGuid().ToString()
                    };

                    model.ExternalCode = data.ModelData.ExternalCode;

                    model.DefaultPrice = data.ModelData.DefaultPrice;
                    model.Discount = data.ModelData.Discount;
                    model.TarifDiscountBeforeDate = data.ModelData.TarifDiscountBeforeDate;

                    model.DiscountApplyOnlyRentToday = data.ModelData.DiscountApplyOnlyRentToday;
                    model.ExcessMileageCost = data.ModelData.ExcessMileageCost;
                    model.IsNullDeposit = data.ModelData.IsNullDeposit;

                    model.MileageLimit = data.ModelData.MileageLimit;
                    model.MileageLimitOver = data.ModelData.MileageLimitOver;
                    model.MileageLimitOver2 = data.ModelData.MileageLimitOver2;

                    model.MilleageLimitOverPrice = data.ModelData.MilleageLimitOverPrice;
                    model.MilleageLimitOverPrice2 = data.ModelData.MilleageLimitOverPrice2;

                    model.CurrentCalculatedBonusPercent = data.ModelData.CurrentCalculatedBonusPercent;
                    model.CurrentCalculatedBonusPercentBeforeDate = data.ModelData.CurrentCalculatedBonusPercentBeforeDate;
                    model.IsActive = data.ModelData.IsActive;

                    model.AdditionalServices = data.ModelData.AdditionalServices;
                    // Because model.Images already holds either the DTO container or the new one,
                    // this assignment leaves it unchanged.
                    model.Images = data.ModelData.Images ?? model.Images;

                    model.CurrentCost = data.ModelData.CurrentCost;
                    // PrimaryInfo is only overwritten when supplied, so a null keeps the stored
                    // value.
                    if (data.ModelData.PrimaryInfo != null)
                    {
                        model.PrimaryInfo = data.ModelData.PrimaryInfo;
                    }
                }

                // The model is saved before propagation; the vehicle loop reads model.ItemID and
                // the model's current field values.
                factory.Modify(model, t);

                // Propagation only happens for a model that existed before the call; for a new
                // model both flags have no effect.
                if (data.IsUpdateInfoInAutos || data.IsUpdateFinanceInAutos)
                {
                    if (data.ModelData.Id > 0)
                    {
                        var autosFactory = new VehicleItemsFactory();
                        var autosFilter = autosFactory.CreateNewFilter();
                        // Selects the vehicles whose ModelCode equals this model's ItemID.
                        autosFilter.Condition("ModelCode", model.ItemID);
                        // The sorted additional service templates are built once and passed to
                        // every ToDto call in the loop.
                        var addsServices = XL.Base.AddServices.Config.GetSortedAddSeviceList()
                            .Select(x => x.GetPriceItemTemplate()).ToList();
                        // The explicit cast throws InvalidCastException if the factory returns an
                        // item that is not an XPAuto.
                        var autoItems = autosFactory.GetByFilter(autosFilter, t).Select(a=>(XPAuto)a);
                        foreach (var auto in autoItems)
                        {
                            // The two flags choose which parts of the model DTO
                            // ApplyModelInfoToAuto writes onto the vehicle. Each vehicle is then
                            // saved in the same transaction.
                            AutoModelDtoHelper.ApplyModelInfoToAuto(auto, AutoModelDtoHelper.ToDto(model, addsServices),data.IsUpdateInfoInAutos,data.IsUpdateFinanceInAutos);
                            autosFactory.Modify(auto, t);
                        }
                    }
                }

                // The lambda's return value becomes modelId outside the transaction helper.
                return model.ItemID;
            });

            return new CreateOrUpdateResult
            {
                Id = modelId
            };
        }


        /// <summary>
        /// Returns short DTOs for all models, or only for those matching textFilter. The text is
        /// wrapped in percent signs, so "Polo" becomes "%Polo%", and a null or empty filter returns
        /// every model. The DTO conversion runs lazily as the caller enumerates.
        /// </summary>
        public IEnumerable<AutoModelDtoShort> GetAutoModels(string textFilter)
        {
            var modelsFactory = new AutoModelItemsFactory();
            var modelsFilter = modelsFactory.CreateNewFilter();
            if (!string.IsNullOrEmpty(textFilter))
            {
                modelsFilter.Condition((DbItemField)(-1), SearchSign.Contains, "%" + textFilter + "%");
            }

            return modelsFactory.GetByFilter(modelsFilter).Select(model => AutoModelDtoHelper.ToDtoShort(model));
        }


        /// <summary>
        /// Filters the same way as GetAutoModels but returns full DTOs. The additional service
        /// templates are read once and shared by every conversion.
        /// </summary>
        public IEnumerable<AutoModelDto> GetAutoModelsFull(string textFilter)
        {
            var modelsFactory = new AutoModelItemsFactory();
            var modelsFilter = modelsFactory.CreateNewFilter();
            if (!string.IsNullOrEmpty(textFilter))
            {
                modelsFilter.Condition((DbItemField)(-1), SearchSign.Contains, "%" + textFilter + "%");
            }

            var currentServices = XL.Base.AddServices.Config.GetSortedAddSeviceList()
                .Select(x => x.GetPriceItemTemplate()).ToList();
            return modelsFactory.GetByFilter(modelsFilter).Select(model => AutoModelDtoHelper.ToDto(model,currentServices));
        }


        /// <summary>
        /// Returns null instead of throwing when the model is not found or when neither lookup key
        /// is set.
        /// </summary>
        public AutoModelDto GetAutoModelById(AutoModelSearchParamsDto idParams)
        {
            var addsServices = XL.Base.AddServices.Config.GetSortedAddSeviceList()
                .Select(x => x.GetPriceItemTemplate()).ToList();

            var model = GetModel(idParams);

            if (model == null)
            {
                return null;
            }
            return AutoModelDtoHelper.ToDto(model, addsServices);
        }

        /// <summary>
        /// Short variant of GetAutoModelById, with the same null rules.
        /// </summary>
        public AutoModelDtoShort GetAutoModelShortById(AutoModelSearchParamsDto idParams)
        {
            var model = GetModel(idParams);

            if (model == null)
            {
                return null;
            }
            return AutoModelDtoHelper.ToDtoShort(model);
        }
        /// <summary>
        /// A positive Id takes priority and ExternalId is then ignored. Otherwise the first model
        /// whose ExternalCode equals ExternalId is returned, and with neither key set the result is
        /// null. A null idParams throws NullReferenceException.
        /// </summary>
        private AutoModel.AutoModel GetModel(AutoModelSearchParamsDto idParams)
        {
            var factory = new AutoModelItemsFactory();
            if (idParams.Id > 0)
            {
                return factory.GetById(idParams.Id);
            }
            else if(!string.IsNullOrEmpty(idParams.ExternalId))
            {
                var autoModelFilter = factory.CreateNewFilter();
                autoModelFilter.Condition("ExternalCode", idParams.ExternalId);
                // If several models share the external code, FirstOrDefault keeps whichever one
                // the filter returns first.
                return factory.GetByFilter(autoModelFilter).FirstOrDefault();
            }
            else
            {
                return null;
            }
        }

        #endregion



        #region tarifs

        /// <summary>
        /// Creates a tariff when Id is zero or less, otherwise wraps the core item loaded by Id. It
        /// then copies five fields, saves, and refreshes the in-memory tariff cache, all inside one
        /// transaction.
        /// </summary>
        public CreateOrUpdateResult CreateOrUpdateTarif(TarifDto data)
        {
            var tarifId = TransactionHelper.InTransaction(t =>
            {
                var tarifObject = data.Id > 0
                    ? new TarifInfo(CoreValues.GetCoreItem(BaseObjectTypes.TarifInfo, data.Id, t))
                    : TarifInfo.Add(t);

                tarifObject.Title = data.Title;
                tarifObject.TarifGroup = data.TarifGroup;
                tarifObject.TarifType = data.TarifType;
                tarifObject.Items = data.Items;
                tarifObject.OverSumm = data.OverSumm;

                // A false result from Update aborts with an exception, so the cache below is only
                // touched after a successful save.
                if (!tarifObject.Update(t, null))
                    throw new Exception("Ошибка сохранения тарифа");

                // Keeps the shared cache in line with the saved tariff. An existing entry is
                // replaced, and Add is only used for a key that is missing, so it never meets a
                // duplicate key.
                if (XL.Base.Tarifs.Config.TarifsCache.ContainsKey(tarifObject.ItemID))
                    XL.Base.Tarifs.Config.TarifsCache[tarifObject.ItemID] = tarifObject;
                else
                    XL.Base.Tarifs.Config.TarifsCache.Add(tarifObject.ItemID, tarifObject);

                return tarifObject.ItemID;
            });

            return new CreateOrUpdateResult
            {
                Id = tarifId
            };
        }

        #endregion


        #region contracts

        /// <summary>
        /// Выгрузка договоров для списка договоров модуля с фильтром
        /// </summary>
        public IEnumerable<BaseXPContractModuleDto> GetContractsForModuleList(GetContractsInputDto filter)
        {
            // Builds the base contract query with mostly unset parameters and then narrows it.
            // Only the date ranges, text, branch ids and possible types come from the input.
            var factory = new BaseXPContractItemsFactory();
            // A missing branch id becomes null rather than an empty list, so no branch value is
            // passed to GetContractsFilter.
            var toFilialIds = filter.ToFilialId.HasValue ? new List<long> { filter.ToFilialId.Value } : null;
            var fromFilialIds = filter.FromFiliaId.HasValue ? new List<long> { filter.FromFiliaId.Value } : null;
            var query = factory.GetContractsFilter(
                null,
                null,
                filter.DateFromStart,
                filter.DateFromEnd,
                filter.DateToStart,
                filter.DateToEnd,
                null,
                null,
                -1,
                null,
                filter.TextFilter,
                null,
                null,
                null,
                toFilialIds,
                fromFilialIds,
                null,
                null,
                null,
                filter.PossibleTypes,
                null,
                -1,
                "",
                null,
                null,
                false,
                false);
            // ProkatStateMin and ProkatStateMax bound contractCustomState inclusively, and either
            // may be omitted; for example, min 2 and max 4 keep states 2, 3 and 4.
            if (filter.ProkatStateMin != null)
            {
                query = query.Condition("contractCustomState", SearchSign.HigherEqual, (long)(int)filter.ProkatStateMin);
            }
            if (filter.ProkatStateMax != null)
            {
                query = query.Condition("contractCustomState", SearchSign.LowerEqual, (long)(int)filter.ProkatStateMax);
            }
            // The global search context is applied after every other condition has been added to
            // the query.
            query = BaseXPContractItemsFactory.ApplyGlobalSearchContext(query,filter.GlobalSearchContext);
            // Each contract is converted to a module DTO lazily, as the caller enumerates.
            return factory.GetByFilter(query).Select(contract => contract.ToModuleDto());
        }

        #endregion

        #region sync models

        /// <summary>
        /// Maps one imported record onto a model DTO and saves it through CreateOrUpdateAutoModel.
        /// A match is an in-work model whose ExternalCode equals the import Id. A match gets a
        /// finance-only update that is also pushed to its vehicles, while no match creates a new
        /// model without touching any vehicle.
        /// </summary>
        private void SyncModel(AutoModelImportDto importDto)
        {

            var importedModel = AutoModelImportHelper.ToModelDto(importDto);

            var modelsFactory = new AutoModelItemsFactory();
            var modelsFilter = modelsFactory.CreateNewFilter();
            modelsFilter.Condition("ExternalCode", importDto.Id.ToString());
            modelsFilter.Condition("AutoState", SearchSign.Like, (long)AutoModelStates.InWork);
            var existsModel = modelsFactory.GetByFilter(modelsFilter).FirstOrDefault();
            // Copying the found ItemID makes CreateOrUpdateAutoModel update that model instead of
            // creating a new one.
            if (existsModel != null)
            {
                importedModel.Id = existsModel.ItemID;
            }

            var data = new UpdateAutoModelDtoInput
            {
                UpdateOnlyFinDataInModel = existsModel != null,
                IsUpdateInfoInAutos = false,
                IsUpdateFinanceInAutos = existsModel != null,
                ModelData = importedModel
            };

            if (data.ModelData != null)
            {
                // Additional services start from the matched model's current list, or from an
                // empty list for a new model. Five service codes are then adjusted to the imported
                // prices.
                data.ModelData.AdditionalServices = existsModel?.AdditionalServices ?? new List<ServicePriceItemTemplate>();
                SetAddServiceCurrentPrice(data.ModelData.AdditionalServices, "settings_addservices_UnlimMilleage", importDto.NoMile);
                SetAddServiceCurrentPrice(data.ModelData.AdditionalServices, "settings_addservices_ZeroLiability", importDto.FullProtection);
                SetAddServiceCurrentPrice(data.ModelData.AdditionalServices, "departure_abroad_casco", importDto.DepartureAbroadCascoPrice);
                SetAddServiceCurrentPrice(data.ModelData.AdditionalServices, "settings_addservices_OverMilleage", importDto.MileageOverPrice);
                SetAddServiceCurrentPrice(data.ModelData.AdditionalServices, "settings_addservices_OverMilleage2", importDto.MileageOverTwoPrice);
            }
            // Any exception from the save reaches the caller, and a non-positive returned Id is
            // also treated as a failure.
            var result = CreateOrUpdateAutoModel(data);
            if (result.Id <= 0)
            {
                throw new Exception($"ошибка обновления или добавления модели: {data.ModelData?.Id}-{data.ModelData?.ExternalCode}");
            }
        }

        /// <summary>
        /// Keeps in services only the codes whose price differs from the catalogue base price. For
        /// a missing entry, a positive price adds the catalogue template with CurrentBasePrice set,
        /// if an active catalogue service with that code has a different BasePrice. For an existing
        /// entry, a zero price or one equal to BasePrice removes it, and any other price overwrites
        /// CurrentBasePrice. For example, with base 1000 a price of 1200 adds or updates the entry,
        /// while 1000 removes it.
        /// </summary>
        private void SetAddServiceCurrentPrice(List<ServicePriceItemTemplate> services, string serviceCode, decimal currentPrice)
        {
           var currentService = services.FirstOrDefault(x => x.Code == serviceCode);
            if (currentService == null)
            {
                if (currentPrice > 0)
                {
                    // Only catalogue entries not flagged NonUse are eligible, so an unknown or
                    // unused code leaves the list unchanged.
                    var orginService = XL.Base.AddServices.Config.AddServicesCache.Values.FirstOrDefault(x => !x.NonUse && x.Code == serviceCode);
                    if (orginService != null)
                    {
                        if (orginService.BasePrice != currentPrice)
                        {
                            currentService = orginService.GetPriceItemTemplate();
                            // Convert.ToInt64 rounds the decimal to the nearest integer with ties
                            // going to even, so 1500.5 becomes 1500 and 1501.5 becomes 1502.
                            currentService.CurrentBasePrice = Convert.ToInt64(currentPrice);
                            services.Add(currentService);
                        }
                    }
                }
            }
            else
            {
                if (currentPrice == 0 || currentService.BasePrice == currentPrice)
                {
                    services.Remove(currentService);
                }
                else
                {
                    // Uses the same rounding as for a new entry.
                    currentService.CurrentBasePrice = Convert.ToInt64(currentPrice);
                }
            }
        }

        /// <summary>
        /// Syncs one imported model. Only a record whose Region is exactly "moscow" is processed,
        /// and any other record still returns OperationResult true with nothing changed. Errors
        /// from SyncModel are not caught here and reach the caller.
        /// </summary>
        public BooleanResponse SynchronizationSingleAutoModel(AutoModelImportDto importDto)
        {
            if (importDto == null)
            {
                throw new Exception("параметр importDto is null");
            }
            if (importDto.Region == "moscow")
            {
                SyncModel(importDto);
            }
            return new BooleanResponse
            {
                OperationResult = true
            };
        }

        /// <summary>
        /// Downloads the full model list from Config.UrlToModels and syncs each eligible record,
        /// logging the start and the finish with source. A null source or an empty URL throws
        /// before any request. A failure of the request or of parsing is logged and reported as
        /// OperationResult false instead of throwing.
        /// </summary>
        public BooleanResponse SynchronizationAutoModels(string source)
        {
            if (source == null)
            {
                throw new Exception("не указан источник начала синхронизации моделей");
            }

            if (string.IsNullOrEmpty(Config.UrlToModels))
            {
                throw new Exception("ошибка конфигурации, параметр MELVANOR.Common.Config.UrlToModels имеет пустое значение");
            }

            var modelsFactory = new AutoModelItemsFactory();
            UserLogManager.Instance?.AddMessageLog("SynchronizationAutoModels: " + source, UserActionType.COMMON_QueryExecuted);
            var logDetails = "";
            Exception ex;
            // The lambda captures logDetails, which only receives the raw response when parsing
            // gives null, so that text reaches the error log.
            if (!ExceptionsEater.TryCallDefault(() =>
            {
                var response = new A2.Libs.SimpleHttp.SimpleRequest(Config.UrlToModels, A2.Libs.SimpleHttp.HttpMetod.GET).Execute();
                var models = response.ResultHtml.Deserialize<List<AutoModelImportDto>>();
                var updated = 0;
                if (models == null)
                {
                    logDetails = response.ResultHtml;
                    throw new Exception("ни одной модели не загружено, лог вызова сохранен в журнал действий");
                }
                // Each record's failure is logged with its JSON and skipped, so one bad record
                // does not stop the rest. updated counts only the records whose sync finished, so
                // 10 eligible records with 2 failures log a count of 8.
                foreach (AutoModelImportDto importDto in models)
                {
                    // Records for other regions are skipped without logging and are not counted.
                    if (importDto.Region != "moscow")
                    {
                        continue;
                    }
                    Exception ex2;
                    if (!ExceptionsEater.TryCallDefault(() =>
                    {
                        SyncModel(importDto);
                        updated++;
                    }, out ex2))
                    {
                        UserLogManager.Instance?.AddErrorLog("SynchronizationAutoModels", ex2, JsonConvert.SerializeObject(importDto));
                    }
                }

                UserLogManager.Instance?.AddMessageLog("SynchronizationAutoModels: " + source, UserActionType.COMMON_QueryFinished, $"обновлено моделей: {updated}");
            }, out ex))
            {
                UserLogManager.Instance?.AddErrorLog("SynchronizationAutoModels", ex, logDetails);
                return new BooleanResponse
                {
                    OperationResult = false
                };
            }
            return new BooleanResponse
            {
                OperationResult = true
            };
        }
        #endregion

        #region tarifs cache\

        /// <summary>
        /// Rebuilds and saves the tariffs of every auto matched by the AutoState condition,
        /// skipping items that are not XPAuto. Each Update is called without a transaction
        /// argument. The first failed save throws and leaves the remaining autos unprocessed, and
        /// this method does not undo the earlier saves.
        /// </summary>
        public BooleanResponse UpdateTarifsForAllAuto(VoidRequestParams input)
        {
            var factory = new VehicleItemsFactory();
            var filter = new Query(BaseInfo.ConfigSettings.DefaultLanguage, CoreObjectType.AutoItem);
            filter.Condition("AutoState", SearchSign.Like, 20);
            foreach (var item in factory.GetByFilter(filter))
            {
                if (item is XPAuto auto)
                {
                    // The tariffs are rebuilt before Update so that the rebuilt set is what gets
                    // saved.
                    auto.RebuildTarifs();
                    var saveResult = auto.Update();
                    if (!saveResult)
                    {
                        throw new Exception("ошибка обновления ТС: " + auto.ItemID);
                    }
                }
            }
            return new BooleanResponse
            {
                OperationResult = true
            };
        }
        #endregion

        #region autos

        /// <summary>
        /// Stores the new title format in configuration and in the in-memory setting, then re-saves
        /// every XPAuto in the same transaction. The in-memory value is set first so that code
        /// running during those saves reads the new format. Returns a result with no Id set.
        /// </summary>
        public CreateOrUpdateResult ChangeAutoTitleFormat(string format)
        {
            TransactionHelper.InTransaction(t =>
            {
                XL.Base.Config.SetConfigurationValue("AutoTitleFormat", format, t);
                XL.Base.Config.AutoTitleFormat = format;
                var factory = new VehicleItemsFactory();
                var items = factory.GetAll(t);
                foreach (var item in items)
                {
                    if(item is XPAuto auto)
                    {
                       factory.Modify(auto, t);
                    }
                }
            });
            return new CreateOrUpdateResult();
        }

        /// <summary>
        /// Shared source for the vehicle reads: autos in the seven listed states, minus those with
        /// DisableAPIExport set, each wrapped as a new XPAuto. The wrapping Select is lazy, so each
        /// enumeration repeats the wrapping.
        /// </summary>
        protected IEnumerable<XPAuto> GetAllAutosFromDb()
        {
            var states = new List<AutoStates?>
            {
                AutoStates.City,
                AutoStates.Client,
                AutoStates.Company,
                AutoStates.Defective,
                AutoStates.Moving,
                AutoStates.Repairs,
                AutoStates.Reserved,
            };

            var filter = XPAutoFactory.GetAutoFilter("", "", states, null, null, null, null, null, -1, "", null);
            filter.Condition("DisableAPIExport", false);
            return filter.QueryItemList().Select(x => new XPAuto(x));
        }


        /// <summary>
        /// Returns vehicle DTOs without tariffs; GetAutosWithTarifs differs only by passing true to
        /// ToDto.
        /// </summary>
        public IEnumerable<AutoDto> GetAutos(VoidRequestParams input)
        {
            return GetAllAutosFromDb().Select(x => x.ToDto(false));
        }

        public IEnumerable<AutoDto> GetAutosWithTarifs(VoidRequestParams input)
        {
            return GetAllAutosFromDb().Select(x => x.ToDto(true));
        }


        /// <summary>
        /// Выгрузка id автомобилей с фильтрами
        /// </summary>
        public IEnumerable<long> SearchAutos(SearchAutoInputDto input)
        {
            // When EnableAPILog equals "1", the input is logged before the search and the result
            // after it; any other value, including null, turns off both logs.
            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
               
                UserLogManager.Instance.AddMessageLog("Вызов API: SearchAutos-0", (UserActionType)12, details: JsonConvert.SerializeObject(input, XL.Base.Config.JsonDateFormatSettings));
            }

            // A positive FilialId becomes a one-element list; otherwise the list stays empty.
            var currentFilialIdList = new List<long>();
            if (input.FilialId > 0)
            {
                currentFilialIdList.Add(input.FilialId);
            }

            // The dates go to FilterAutos as received, unlike SearchAutosWithFullAutoData, which
            // converts them to local time first. Only ItemIDs are returned.
            var result = XPAutoFactory.FilterAutos(GetAllAutosFromDb(), input.DateFrom, input.DateTo, input.AutoClasses,
                currentFilialIdList, input.SearchPattern, input.Brands, input.Colors, input.BodyTypes,
                input.PrivodTypes, input.Trasmissions, input.ExpectedProlongation, input.ViewInDay,
                input.ViewMovements, input.ViewRepairs, input.CleanRequestReservs,
                input.DefaultPriceFrom, input.DefaultPriceTo,input.PowerLSFrom,input.PowerLsTo).Select(x => x.ItemID);


            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
                UserLogManager.Instance.AddMessageLog("Вызов API: SearchAutos-1", (UserActionType)12, details: JsonConvert.SerializeObject(result, XL.Base.Config.JsonDateFormatSettings));
            }
            return result;
        }

        /// <summary>
        /// Выгрузка Информации об автомобиле
        /// </summary>
        public AutoDto GetAutoInfo(ObjectRequestParams input)
        {
            var factory = new VehicleItemsFactory();
            // The as-cast yields null both for a missing id and for an item that is not an XPAuto,
            // and both cases throw the same exception.
            var auto = factory.GetById(input.ObjectId) as XPAuto;
            if (auto == null)
            {
                throw new Exception("Не найдено авто с заданным кодом");
            }
            return auto.ToDto(true);
        }

        /// <summary>
        /// Выгрузка календаря автомобиля
        /// </summary>
        public List<RentDayInfo> GetAutoCalendar(GetAutoCalendarInputDto input)
        {
            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
                UserLogManager.Instance.AddMessageLog("Вызов API: GetAutoCalendar-0", (UserActionType)12, details: JsonConvert.SerializeObject(input, XL.Base.Config.JsonDateFormatSettings));
            }

            // Both dates must be later than DateTime2.MinSystemDate, and DateTo may equal
            // DateFrom. Each violation throws with its own message.
            if (input.DateFrom <= DateTime2.MinSystemDate)
            {
                throw new Exception("дата начала интервала не задана");
            }
            if (input.DateTo <= DateTime2.MinSystemDate)
            {
                throw new Exception("дата окончания интервала не задана");
            }
            if (input.DateTo < input.DateFrom)
            {
                throw new Exception("DateTo должна быть больше DateFrom");
            }

            var result = new List<RentDayInfo>();
            // Intervals are fetched for the local calendar dates that cover the request. Their
            // times are then converted to universal time so that they line up with the request
            // dates used to build the days.
            var from = input.DateFrom.ToLocalTime();
            var to = input.DateTo.ToLocalTime();
            

            var intervals = XPAutoFactory.GetUsingIntervals(input.ObjectId, from.Date, to.Date);
            intervals.ForEach(x =>
            {
                x.TimeBegin = x.TimeBegin.ToUniversalTime();
                x.TimeEnd = x.TimeEnd.ToUniversalTime();
            });
            // Adds one RentDayInfo per day, stepping from DateFrom by whole days while the step
            // stays at or before DateTo; the do-while always yields at least one day. For example,
            // DateFrom day 1 10:00 and DateTo day 3 09:00 give entries for days 1 and 2 only,
            // because day 3 10:00 is past DateTo.
            var currentDate = input.DateFrom;
            do
            {
                var dayInfo = XPAutoFactory.GetDayInfo(currentDate, intervals);
                result.Add(dayInfo);
                currentDate = currentDate.AddDays(1);
            } while (currentDate <= input.DateTo);

            //применяем данные по договорам
            var contractIds = new List<long>();
            // Collects every contract id referenced by any of the four day parts, dropping zeros
            // and duplicates so that each contract is loaded once.
            contractIds.AddRange(result.Where(x => x.Part1.ContractId > 0).Select(x => x.Part1.ContractId).ToList());
            contractIds.AddRange(result.Where(x => x.Part2.ContractId > 0).Select(x => x.Part2.ContractId).ToList());
            contractIds.AddRange(result.Where(x => x.Part3.ContractId > 0).Select(x => x.Part3.ContractId).ToList());
            contractIds.AddRange(result.Where(x => x.Part4.ContractId > 0).Select(x => x.Part4.ContractId).ToList());
            contractIds = contractIds.Distinct().ToList();

            var contracts = new ContractItemsFactory().GetByIds(contractIds).Select(x => x as BaseXPContract);
            // Every part that references a loaded contract gets that contract's end time in
            // universal time and its branch id.
            foreach (var contract in contracts)
            {
                foreach (var dayInfo in result)
                {
                    if (dayInfo.Part1.ContractId == contract.ID)
                    {
                        dayInfo.Part1.RentTimeTo = contract.DateTimeTo.ToUniversalTime();
                        dayInfo.Part1.FilialId = contract.FilialId;
                    }
                    if (dayInfo.Part2.ContractId == contract.ID)
                    {
                        dayInfo.Part2.RentTimeTo = contract.DateTimeTo.ToUniversalTime();
                        dayInfo.Part2.FilialId = contract.FilialId;
                    }
                    if (dayInfo.Part3.ContractId == contract.ID)
                    {
                        dayInfo.Part3.RentTimeTo = contract.DateTimeTo.ToUniversalTime();
                        dayInfo.Part3.FilialId = contract.FilialId;
                    }
                    if (dayInfo.Part4.ContractId == contract.ID)
                    {
                        dayInfo.Part4.RentTimeTo = contract.DateTimeTo.ToUniversalTime();
                        dayInfo.Part4.FilialId = contract.FilialId;
                    }
                }
            }

            // Attaches the contract's expected client action to the part where a rental ends
            // within the day. If Part4 holds a contract, it is used only when the next day's Part1
            // holds a different contract, and the last day has no next day so it is skipped.
            // Otherwise the latest occupied part among Part3, Part2 and Part1 is used. In either
            // case the contract must be Opened and must have a non-null ExpectedClientAction.
            for (var i = 0; i < result.Count; i++)
            {
                var dayInfo = result[i];
                if (dayInfo.Part4.ContractId > 0)
                {
                    if (i + 1 < result.Count)
                    {
                        if (result[i + 1].Part1.ContractId != dayInfo.Part4.ContractId)
                        {
                            var contract = contracts.FirstOrDefault(x => x.ID == dayInfo.Part4.ContractId);
                            if (contract != null && contract.ContractCustomState == (int)ContractStates.Opened)
                            {
                                if (contract.ExpectedClientAction != null)
                                {
                                    dayInfo.Part4.ExpectedAction = contract.ExpectedClientAction;
                                }
                            }
                        }
                    }
                }
                else
                {
                    RentPartDayInfo currentPart = null;
                    if (dayInfo.Part3.ContractId > 0)
                    {
                        currentPart = dayInfo.Part3;
                    }
                    else
                    {
                        if (dayInfo.Part2.ContractId > 0)
                        {
                            currentPart = dayInfo.Part2;
                        }
                        else
                        {
                            if (dayInfo.Part1.ContractId > 0)
                            {
                                currentPart = dayInfo.Part1;
                            }
                        }
                    }

                    if (currentPart != null) 
                    {
                        var contract = contracts.FirstOrDefault(x => x.ID == currentPart.ContractId);
                        if (contract != null && contract.ContractCustomState == (int)ContractStates.Opened)
                        {
                            if (contract.ExpectedClientAction != null)
                            {
                                currentPart.ExpectedAction = contract.ExpectedClientAction;
                            }
                        }
                    }
                }
            }
            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
                UserLogManager.Instance.AddMessageLog("Вызов API: GetAutoCalendar-1", (UserActionType)12, details: JsonConvert.SerializeObject(result, XL.Base.Config.JsonDateFormatSettings));
            }
            return result;
        }

        /// <summary>
        /// Выгрузка занятых интервалов автомобиля
        /// </summary>
        public List<AutoUsedIntervalDto> GetAutoUsedIntervals(GetAutoCalendarInputDto input)
        {
            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
                UserLogManager.Instance.AddMessageLog("Вызов API: GetAutoUsedIntervals-0", (UserActionType)12, details: JsonConvert.SerializeObject(input, XL.Base.Config.JsonDateFormatSettings));
            }

            // Uses the same date validation as GetAutoCalendar.
            if (input.DateFrom <= DateTime2.MinSystemDate)
            {
                throw new Exception("дата начала интервала не задана");
            }
            if (input.DateTo <= DateTime2.MinSystemDate)
            {
                throw new Exception("дата окончания интервала не задана");
            }
            if (input.DateTo < input.DateFrom)
            {
                throw new Exception("DateTo должна быть больше DateFrom");
            }

            var result = new List<AutoUsedIntervalDto>();
            var from = input.DateFrom.ToLocalTime();
            var to = input.DateTo.ToLocalTime();


            // Only the local dates are passed, so the exact times of DateFrom and DateTo do not
            // narrow this query.
            var intervals = XPAutoFactory.GetUsingIntervals(input.ObjectId, from.Date, to.Date);

            foreach (var interval in intervals)
            {
                var newInterval = new AutoUsedIntervalDto();
                // Each interval is copied field by field with its times converted to universal
                // time, and AutoState takes the interval's IntervalType.
                newInterval.TimeBegin = interval.TimeBegin.ToUniversalTime();
                newInterval.TimeEnd = interval.TimeEnd.ToUniversalTime();
                newInterval.AutoState = interval.IntervalType;
                newInterval.ContractId = interval.ContractId;
                newInterval.ContractType = interval.ContractType;
                newInterval.ContractState = interval.ContractState;
                newInterval.ContractCustomState = interval.ContractCustomState;
                newInterval.ContractFilialFromId = interval.ContractFilialFromId;
                newInterval.ContractFilialToId = interval.ContractFilialToId;

                result.Add(newInterval);
            }

            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
                UserLogManager.Instance.AddMessageLog("Вызов API: GetAutoUsedIntervals-1", (UserActionType)12, details: JsonConvert.SerializeObject(result, XL.Base.Config.JsonDateFormatSettings));
            }

            return result;
        }


        /// <summary>
        /// Выгрузка автомобилей с полными данными с фильтрами
        /// </summary>
        public IEnumerable<AutoDto> SearchAutosWithFullAutoData(SearchAutoInputDto input)
        {
            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
                UserLogManager.Instance.AddMessageLog("Вызов API: SearchAutosWithFullAutoData-0", (UserActionType)12, details: JsonConvert.SerializeObject(input, XL.Base.Config.JsonDateFormatSettings));
            }

            var currentFilialIdList = new List<long>();
            if (input.FilialId > 0)
            {
                currentFilialIdList.Add(input.FilialId);
            }

            // An unset date, at or before MinSystemDate, is passed as MinSystemDate itself, while
            // a set date is converted to local time. LoadTarifs decides whether each DTO includes
            // tariffs.
            var result = XPAutoFactory.FilterAutos(GetAllAutosFromDb(),
                input.DateFrom > DateTime2.MinSystemDate ? input.DateFrom.ToLocalTime() : DateTime2.MinSystemDate,
                input.DateTo > DateTime2.MinSystemDate ? input.DateTo.ToLocalTime() : DateTime2.MinSystemDate,
                input.AutoClasses,
                currentFilialIdList, input.SearchPattern, input.Brands, input.Colors, input.BodyTypes,
                input.PrivodTypes, input.Trasmissions, input.ExpectedProlongation, input.ViewInDay,
                input.ViewMovements, input.ViewRepairs, input.CleanRequestReservs,
                input.DefaultPriceFrom, input.DefaultPriceTo, input.PowerLSFrom, input.PowerLsTo).Select(x => x.ToDto(input.LoadTarifs));


            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
                UserLogManager.Instance.AddMessageLog("Вызов API: SearchAutosWithFullAutoData-1", (UserActionType)12, details: JsonConvert.SerializeObject(result, XL.Base.Config.JsonDateFormatSettings));

            }
            return result;

        }

        /// <summary>
        /// Выгрузка параметров фильтра
        /// </summary>
        public GetAutoFilterOutputDto GetFilterParams(VoidRequestParams input)
        {
            // Builds the filter choices from the current API-visible autos. Each text list is
            // ordered by how many autos use the value, most common first.
            var result = new GetAutoFilterOutputDto();
            var allAutos = GetAllAutosFromDb();

            // Autos without a brand title are ignored. Brand titles are grouped exactly as stored,
            // so values that differ only in letter case stay separate.
            var autoBrands = allAutos.Where(x => x.ModInfo != null && x.ModInfo.Marka != null && !string.IsNullOrEmpty(x.ModInfo.Marka.title)).GroupBy(x => x.ModInfo.Marka.title).OrderByDescending(x=>x.Count());
            result.Brands = autoBrands.Select(x => x.Key).Distinct().Select(x => new DictValueDTO
            {
                Title = x
            }).ToList();

            // Brand resource files are matched by the file name up to the first dot, so
            // "Brand.logo.png" matches the brand "Brand" case-sensitively, and the URL keeps the
            // full file name. A file with no matching brand is ignored, and a missing folder
            // leaves ResourceUrl unset.
            var brandsDir = new DirectoryInfo(XL.Base.Config.LocalResourcesFolder + "\\brands\\");
            if (brandsDir.Exists)
            {
                foreach(var fileInfo in brandsDir.GetFiles())
                {
                    var brandName = "";
                    var pointIndex = fileInfo.Name.IndexOf(".");
                    if (pointIndex > -1)
                    {
                        brandName = fileInfo.Name.Substring(0, pointIndex);
                    }
                    else
                    {
                        brandName = fileInfo.Name;
                    }
                    if (!string.IsNullOrEmpty(brandName))
                    {
                        var existsValue = result.Brands.FirstOrDefault(x => x.Title == brandName);
                        if(existsValue!= null)
                        {
                            existsValue.ResourceUrl = XL.Base.Config.ServiceResourcesPath + "/brands/" + fileInfo.Name ;
                        }
                    }
                }
            }

            var bodyTypes = allAutos.Where(x => x.ModInfo != null && !string.IsNullOrEmpty(x.ModInfo.BodyType)).GroupBy(x => x.ModInfo.BodyType).OrderByDescending(x => x.Count());
            result.BodyTypes = bodyTypes.Select(x => new DictValueDTO()
            {
                Title = x.Key
            }).ToList();

            var privods = allAutos.Where(x => x.ModInfo != null && !string.IsNullOrEmpty(x.ModInfo.Privod)).GroupBy(x => x.ModInfo.Privod).OrderByDescending(x => x.Count());
            result.PrivodTypes = privods.Select(x => new DictValueDTO()
            {
                Title = x.Key
            }).ToList();

            var transmissions = allAutos.Where(x => x.ModInfo != null && !string.IsNullOrEmpty(x.ModInfo.Transmission)).GroupBy(x => x.ModInfo.Transmission).OrderByDescending(x => x.Count());
            result.Transmissions = transmissions.Select(x => new DictValueDTO()
            {
                Title = x.Key
            }).ToList();

            var autosWithPowerLs = allAutos.Where(x => x.ModInfo != null && x.ModInfo.PowerLsValue>0);
               
            // DefaultIfEmpty makes Min and Max return the type's default instead of throwing when
            // no auto has a positive power value. Only positive values are counted.
            result.ModInfoPowerLSMin = autosWithPowerLs.Select(x=>x.ModInfo.PowerLsValue).DefaultIfEmpty().Min();
            result.ModInfoPowerLSMax = autosWithPowerLs.Select(x=>x.ModInfo.PowerLsValue).DefaultIfEmpty().Max();

            // Prices include every auto, zero or not; with no autos, both bounds fall back to the
            // type's default.
            result.DefaultPriceMin = allAutos.Select(x=>x.DefaultPrice).DefaultIfEmpty().Min();
            result.DefaultPriceMax = allAutos.Select(x => x.DefaultPrice).DefaultIfEmpty().Max();

            // Colors are grouped after lower-casing and trimming, so " Black " and "black" form
            // the single entry "black".
            var colors = allAutos.Where(x => x.ModInfo != null && !string.IsNullOrEmpty(x.ModInfo.Color)).GroupBy(x => x.ModInfo.Color.ToLower().Trim()).OrderByDescending(x => x.Count());
            result.Colors = colors.Select(x => x.Key).Distinct().Select(x => new DictValueDTO
            {
                Title = x
            }).ToList();

            // Color file names are lower-cased up to the first dot before matching, so "Black.png"
            // matches "black"; the URL still uses the original file name.
            var colorsDir = new DirectoryInfo(XL.Base.Config.LocalResourcesFolder + "\\colors\\");
            if (colorsDir.Exists)
            {
                foreach (var fileInfo in colorsDir.GetFiles())
                {
                    var colorName = "";
                    var pointIndex = fileInfo.Name.IndexOf(".");
                    if (pointIndex > -1)
                    {
                        colorName = fileInfo.Name.Substring(0, pointIndex).ToLower();
                    }
                    else
                    {
                        colorName = fileInfo.Name.ToLower();
                    }
                    if (!string.IsNullOrEmpty(colorName))
                    {
                        var existsValue = result.Colors.FirstOrDefault(x => x.Title == colorName);
                        if (existsValue != null)
                        {
                            existsValue.ResourceUrl = XL.Base.Config.ServiceResourcesPath + "/colors/" + fileInfo.Name;
                        }
                    }
                }
            }

            // Class choices come from the dictionary and are then reduced to the codes used by at
            // least one listed auto.
            var classes = XL.Base.Dictionaries.Config.GetDictionary("dict_xp_AutoClass");
            result.AutoClassCodes =
                classes.Items.Select(x => new DictValueDTO
                {
                    Code = x.Code,
                    Id = x.ItemID,
                    Title = x.Title,
                    ShortTitle = ""
                }).ToList();

            var currentCodes = allAutos.Select(x => x.AutoClassCode);
            result.AutoClassCodes = result.AutoClassCodes.Where(x => currentCodes.Contains(x.Code)).ToList();

            return result;
        }

        /// <summary>
        /// Установить Тариф по умолчанию для авто
        /// </summary>
        public VoidRequestParams SetDefaultTarif(SetDefaultTarifInputDto parameters)
        {
            // The auto is loaded inside a transaction; a missing id and a model record are both
            // rejected with an exception.
            if (XL.Base.Security.Config.EnableAPILog == "1")
            {
                UserLogManager.Instance.AddMessageLog("Вызов API: SetDefaultTarif-0", (UserActionType)12, details: parameters.Serialize(XL.Base.Config.JsonDateFormatSettings));
            }

            TransactionHelper.InTransaction(t =>
            {
                var factory = new XPAutoFactory();
                var auto = factory.GetById(parameters.AutoId) as XPAuto;
                if (auto == null)
                {
                    throw new Exception("ошибка выборки авто");
                }
                if (auto.IsAutoModel)
                {
                    throw new Exception("для модели нельзя установить тариф по умолчанию");
                }
                // A positive id must belong to one of the auto's tariffs, while zero or a negative
                // id skips this check and is stored unchanged.
                var tarifId = parameters.TarifId;
                if (tarifId > 0)
                {
                    if (!auto.Tarifs.Any(x => x.TarifId == tarifId))
                    {
                        throw new Exception("В авто не найден такой тариф");
                    }
                }
                auto.DefaultTarifId = tarifId;
                factory.SimpleUpdate(auto, t);
            });

            return new VoidRequestParams();
        }

        #endregion


        /// <summary>
        /// Получить список функций, не требующих назначения контекста
        /// </summary>
        public static List<string> GetVoidValidationProcessors()
        {
            // A new list is built on each call, so a caller may change it without affecting
            // others. Three entries are literal strings rather than XPApiMethods constants.
            return new List<string>
            {
                XPApiMethods.ModifyOrAddAutoModel,
                XPApiMethods.GetAllAutoModels,
                XPApiMethods.GetAllAutoModelsFull,
                XPApiMethods.GetAutoModelById,
                XPApiMethods.GetAutoModelShortById,
                XPApiMethods.ModifyOrAddTarif,
                XPApiMethods.GetContractsForList,
                XPApiMethods.ChangeAutoTitleFormat,
                XPApiMethods.SynchronizationAutoModels,
                XPApiMethods.SynchronizationSingleAutoModel,
                XPApiMethods.UpdateTarifsForAllAuto,
                XPApiMethods.GetAutos,
                XPApiMethods.SearchAutos,
                XPApiMethods.SearchAutosWithFullAutoData,
                XPApiMethods.GetFilterParams,
                "GetAutoUsedIntervals",
                "GetAutoCalendar",
                XPApiMethods.GetAutoInfo,
                "SetDefaultTarif",
            };
        }
    }
}
