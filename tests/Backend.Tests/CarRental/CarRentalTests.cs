/*
 * Starts the car-rental plug-in once per test process, then checks its rent pricing, tariff
 * formulas and workload directly, and its API procedures through CommonApi.Call with an API
 * version number. Helpers build on each other: Car() stores a car whose tariffs are rebuilt from
 * the configured formula, StoredContract() stores an open contract for a client and a car, and
 * Handed() turns such a contract into one handed over through the act API. Car() and the tests
 * that call the API without a car read Started.Value first, so whichever runs first starts the
 * platform. The API finds a client by its integration code, so each test gives its clients a code
 * of their own.
 */
using Atis.Aquilon2.Core;
using MELVANOR.Common.AutoStatistics;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts.Base;
using MELVANOR.Common.IntegrationApi.V0.Dto;
using MELVANOR.Common.IntegrationApi.V100.Contracts;
using MELVANOR.Common.Money;
using MELVANOR.Common.Tarifs;
using MELVANOR.Common.Acts;
using XL.Base.Acts;
using XL.Base.AddServices;
using XL.Base.Common.Transactions;
using XL.Base.Auto;
using XL.Base.Calculations;
using XL.Base.Clients;
using XL.Base.Dogovors;
using XL.Base.Modules.DtoFactory;
using XL.Base.Money;
using XL.Base.Payments;
using XL.Base.Strategy;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params;
using XL.Validator.Validation;
using Xunit;

namespace Backend.Tests.CarRental;

// The car-rental plug-in as its platform starts it (the README example), then the jobs that compute without SQL Server.
public class CarRentalTests
{
    /// <summary>
    /// Lazy runs the start once however many tests read Started.Value, and yields the error text
    /// from Init, which each reader asserts is empty. The two settings are written before Init. The
    /// formula gives day 1 the base price BP, days 2-3 BP*0.9 and days 4-30 BP*0.8, each with the
    /// base limit BL; the price asserts below trace these bands.
    /// </summary>
    static readonly Lazy<string> Started = new(() =>
    {
        XL.Base.Config.SetConfigurationValue("DefaultTarifFormula_UseBaseTarif", "1");
        XL.Base.Config.SetConfigurationValue("DefaultTarifFormula_FormulasJson",
            "[{\"Id\":1,\"Title\":\"Сутки\",\"Formula\":\"1:BP:BL,2-3:BP*0.9:BL,4-30:BP*0.8:BL\"}]");
        MELVANOR.Common.Config.Init(new User { ID = 1, FIO = "admin" }, out var error, out _);
        StrategyHelper.Instance.InitCustomWebApi();
        StrategyHelper.Instance.InitCustomValidationProcessors();
        // Filial 1 and company 1 are the ids the contracts and forms below refer to (FilialId = 1,
        // ddlReturnedFilial, ddlCompanies, CurrentFilial).
        XL.Base.Filials.Config.FilialsBuffer[1] = new XL.Base.Filials.Filial(1) { Title = "Центр", Prefix = "Ц" };
        XL.Base.Companies.Config.CompaniesBuffer[1] = new XL.Base.Companies.CompanyInfo { ItemID = 1, CompanyName = "ООО Прокат" };
        XL.Base.Dictionaries.Config.AddDictIfNotExist("Типы повреждений", "dicts_damages_types");
        XL.Base.Dictionaries.Config.AddDictIfNotExist("Типы ремонта", "dicts_repair_types");
        return error;
    });

    /// <summary>
    /// The car's numbers feed the formula: BP = 3000, BL = 200 km a day, and 300 km a day is the
    /// upper limit the over-mileage option switches to. RebuildTarifs runs before Add, so the
    /// stored car carries the Tarifs[0] that the price tests read.
    /// </summary>
    static XPAuto Car()
    {
        Assert.Equal("", Started.Value);
        var car = new XPAuto(new Item(VehicleItemsFactory.TableIdConst)) { DefaultPrice = 3000, MileageLimit = 200, MileageLimitOver = 300 };
        car.RebuildTarifs();
        return (XPAuto)new VehicleItemsFactory().Add(car);
    }

    /// <summary>
    /// A fixed start for StoredContract and the pure price tests, so their day counts do not depend
    /// on the clock.
    /// </summary>
    static readonly DateTime From = new(2024, 5, 1, 10, 0, 0);

    // A client of the mobile app, known by its integration code.
    static ClientInfo Client(string code) => new ClientItemsFactory().Add(new ClientInfo { DisplayName = "Клиент " + code, WebUiIntegrationCodeRedundancy = code });

    // An open rent contract as the platform's database holds it (saving one through the plug-in checks conflicts over SQL Server).
    static XPContract StoredContract(ClientInfo client, XPAuto car, string number)
    {
        // A three-day contract from From, open, at filial 1.
        var contract = new XPContract(new Item(ContractItemsFactory.TableIdConst))
        {
            StringNumber = number, AutoId = car.ItemID, ClientId = client.ID, FilialId = 1, FromFilialId = 1, DateTimeFrom = From, DateTimeTo = From.AddDays(3), State = DogovorState.Opened
        };
        contract.DBItem.SetItemProperty(XPContract.XPContractBaseTypeMnemonic, 0L);
        ItemsStore.Save(contract.DBItem);
        return contract;
    }

    [Fact]
    public void Example_StartsPlugin_ListsProcedures_CallsRentPrice()
    {
        var car = Car();
        var names = CommonApi.GetProcedures().Select(p => p.Name).ToList();
        // 69 is the number of procedures the started plug-in lists; adding or removing one changes
        // it.
        Assert.Equal(69, names.Count);
        Assert.Contains("XPContractUtilsApi.GetRentCalculation", names);
        // Three days at 3000: the last band reached is days 2-3, so CurrentPrice is 3000*0.9 =
        // 2700 and ContractSum is 3 × 2700 = 8100, not 3000 + 2700 + 2700; MilleageLimit is 3 ×
        // 200 = 600.
        var price = (RentCalculatorResultDTO)CommonApi.Call(0, "CalcRentContract",
            new { AutoId = car.ItemID, RentFilialFrom = 1, RentFromTime = From, RentToTime = From.AddDays(3) });
        Assert.Equal(2700, price.CurrentPrice);     // days 2-3 cost BP*0.9
        Assert.Equal(8100, price.ContractSum);
        Assert.Equal(600, price.MilleageLimit);
        // A car id of 0 is refused with an exception whose message says the car code is not given.
        var ex = Assert.Throws<Exception>(() => CommonApi.Call(0, "CalcRentContract", new { AutoId = 0 }));
        Assert.Equal("не указан код автомобиля", ex.Message);
    }

    [Fact]
    public void RentPrice_FourDaysAndHours_WithUpperMileageOption()
    {
        // Four days and five hours count as 5 days, in band 4-30: 3000*0.8 = 2400, and the sum is
        // 5 × 2400 = 12000. The over-mileage option priced per day gives 5 × 500 = 2500 and moves
        // the limit to the upper 300 km a day.
        var result = RentCalculator.Calculate(new CreateRentContractInfo
        {
            DateFrom = From, DateTo = From.AddDays(4).AddHours(5), Tarif = (TarifInfo)Car().Tarifs[0],
            AddServices = { new ServicePriceItem { Code = "settings_addservices_OverMilleage", UnitType = "день", BasePrice = 500 } }
        });
        Assert.Equal(2400, result.CurrentPrice);    // from the 4th day BP*0.8
        Assert.Equal(5, result.EstimatedDaysCount); // the started fifth day counts whole
        Assert.Equal(12000, result.DogovorSumm);
        Assert.Equal(UpperMilleageLimitType.FirstUpperLimit, result.IsUpperMilleageLimit);
        Assert.Equal(1500, result.MilleageLimit);   // 5 days of the upper 300 km
        Assert.Equal(2500, result.AddServicesSumm);
    }

    [Fact]
    public void TarifFormula_DaysRangesLimitsAndRounding()
    {
        // Traced with base price 1000, base limit 200, upper limit 300 and rounding to whole. CP
        // is the previous day's price: day 2 is 1000*0.9 = 900, day 3 is 900*0.9 = 810. CL
        // likewise grows the limits by 10: 200, 210, 220, and 300, 310, 320. Day 4 has no limit
        // piece, so its limits are 0, and BP/3+CD gives 333.333 + 4 = 337.333, rounded to 337.
        var vals = new TarifFormula("1:BP:BL,2-3:CP*0.9:CL+10,4:BP/3+CD", 1000, 200, 300, 0, RoundTypes.rtRoundOne).Vals;
        Assert.Equal(new[] { 1, 2, 3, 4 }, vals.Select(v => v.BeginValue));
        Assert.Equal(new[] { 1000d, 900, 810, 337 }, vals.Select(v => v.Summ));
        Assert.Equal(new[] { 200d, 210, 220, 0 }, vals.Select(v => v.OverValue));
        Assert.Equal(new[] { 300d, 310, 320, 0 }, vals.Select(v => v.UpperOverValue));
        // Without rounding, day 1 of the same expression gives 333.333 + 1 = 334.333, so CD adds 1
        // on day 1 where it added 4 on day 4.
        Assert.Equal(334.333, new TarifFormula("1:BP/3+CD", 1000, 0, 0, 0, RoundTypes.None).Vals[0].Summ, 3);
    }

    [Fact]
    public void TarifFormula_DecimalCommaInAnExpression_StaysInItsPiece()
    {
        // Commas both separate pieces and serve as decimal commas: "1,5" and "0,1" stay numbers
        // inside their expressions. Day 1's limit is 200*1.5 = 300; days 2-3 give CP-BP*0.1, that
        // is 1000-100 = 900 and then 900-100 = 800.
        var vals = new TarifFormula("1:BP:BL*1,5,2-3:CP-BP*0,1", 1000, 200, 0, 0, RoundTypes.None).Vals;
        Assert.Equal(new[] { 1, 2, 3 }, vals.Select(v => v.BeginValue));
        Assert.Equal(new[] { 1000d, 900, 800 }, vals.Select(v => v.Summ));
        Assert.Equal(300, vals[0].OverValue);
    }

    [Fact]
    public void Workload_TwoOverlappingContracts_CountsSharedHoursOnce()
    {
        var day = From.Date;
        // Interval a runs from 10:00 to 16:00, and b from 14:00 to 02:00 of the next day.
        var a = new AutoUsingInterval { TimeBegin = day.AddHours(10), TimeEnd = day.AddHours(16) };
        var b = new AutoUsingInterval { TimeBegin = day.AddHours(14), TimeEnd = day.AddHours(26) };
        // Over the first day the union is 10:00-24:00: 6 + 10 hours less the shared 2 gives 14.
        // Over the next day only b's 00:00-02:00 counts, giving 2.
        Assert.Equal(14, WorkLoadCalculator.GetLoadHours(new List<AutoUsingInterval> { a, b }, day, day.AddDays(1)));
        Assert.Equal(2, WorkLoadCalculator.GetLoadHours(new List<AutoUsingInterval> { b }, day.AddDays(1), day.AddDays(2)));
    }

    [Fact]
    public void ContractModuleDto_MapsTheContractItem()
    {
        // Not stored; ToModuleDto is checked only for copying the number, the car id and the end
        // time.
        var contract = new XPContract(new Item(ContractItemsFactory.TableIdConst)) { StringNumber = "П-7", AutoId = 5, DateTimeFrom = From, DateTimeTo = From.AddDays(3) };
        var dto = contract.ToModuleDto();
        Assert.Equal(("П-7", 5L, From.AddDays(3)), (dto.StringNumber, dto.AutoId, dto.DateTimeTo));
    }

    /// <summary>
    /// Admin is the current user of filial 1 for the version-100 calls. Start is yesterday at
    /// 10:00, so a contract from Handed (Start to Start + 3 days) is running when the test runs.
    /// </summary>
    static readonly User Admin = new() { ID = 1, FIO = "admin", FilialId = 1 };
    static readonly DateTime Start = DateTime.Today.AddDays(-1).AddHours(10);
    /// <summary>
    /// The JSON uses the same date pattern as Time(), so dates inside stored JSON and plain form
    /// fields read alike.
    /// </summary>
    static string Json(object o) => Newtonsoft.Json.JsonConvert.SerializeObject(o, XL.Base.Config.JsonDateFormatSettings);
    static string Time(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss");
    /// <summary>
    /// OperationCode repeats the operation called, and a null form becomes an empty dictionary.
    /// </summary>
    static object V100(string operation, long id, Dictionary<string, string> vals) => CommonApi.Call(100, operation,
        new ValidateObjectInputParams { CurrentUser = Admin, ObjectId = id, OperationCode = operation, Vals = vals ?? new Dictionary<string, string>() });
    /// <summary>
    /// A fresh copy by id, so asserts see what the API stored rather than the instance the test
    /// holds.
    /// </summary>
    static XPContract Reload(XPContract contract) => new XPContractItemsFactory().GetById(contract.ItemID);

    // The act form of the act API: the car's state at the hand-over (out) or the return (in).
    static Dictionary<string, string> ActForm(ActTypes type, XPContract contract, long mileage, DateTime clientTime, long outMileage = 0) => new()
    {
        ["ActType"] = ((int)type).ToString(), ["ContractId"] = contract.ItemID.ToString(), ["ContractType"] = "0", ["AutoId"] = contract.AutoId.ToString(),
        ["ClientId"] = contract.ClientId.ToString(), ["txtMilliage"] = mileage.ToString(), ["txtFuelCountEnabled"] = "1", ["txtFuelCount"] = "40",
        ["ddlBodyStateEnabled"] = "1", ["ddlBodyState"] = "1", ["ddlSalonStateEnabled"] = "1", ["ddlSalonState"] = "1", ["ddlTruncStateEnabled"] = "0", ["ddlTruncState"] = "",
        ["cbNewDamageEnabled"] = "1", ["cbNewDamage"] = "0", ["chbSetRepairStateEnabled"] = "1", ["chbSetRepairState"] = "0", ["ddlUsersId"] = "1", ["ddlUsersFio"] = "admin",
        ["dateClientDate"] = Time(clientTime), ["infoExpectedClientAction"] = "", ["ddlReturnedFilial"] = "1", ["ddlActSignState"] = "1",
        ["actOutClientTime"] = type == ActTypes.In ? Time(Start.AddHours(1)) : "", ["actOutMileage"] = type == ActTypes.In ? outMileage.ToString() : "",
    };

    // A contract handed over to its client: stored with its tariff and opening info, its acts created by the contract, the hand-over act saved through the act API.
    static XPContract Handed(ClientInfo client, XPAuto car)
    {
        MELVANOR.Common.Config.DisableUnaccountedMileage = "1"; // the unaccounted-mileage pass reads the acts by raw SQL
        // The number includes the car id, so each handed contract gets its own number.
        var contract = StoredContract(client, car, "П-" + car.ItemID);
        // The car's first tariff is stored on the contract both by id and as JSON, and the state
        // moves to ClientIdentifyed ahead of the hand-over.
        var tarif = ((TarifInfo)car.Tarifs[0]).TarifDto;
        (contract.TarifId, contract.TarifString, contract.CompanyId, contract.State) = (tarif.Id, Json(tarif), 1, DogovorState.ClientIdentifyed);
        (contract.DateTimeFrom, contract.DateTimeTo, contract.ContractDateTimeTo) = (Start, Start.AddDays(3), Start.AddDays(3));
        // The opening info repeats the car's 3000 as both base and current price, with the same
        // dates and tariff.
        contract.DBItem.SetItemProperty(ContractCodes.OPENED_INFO_CODE, Json(new OpenedInfo { BasePrice = car.DefaultPrice, CurrentPrice = car.DefaultPrice, DateTimeFrom = Start, DateTimeTo = Start.AddDays(3), Tarif = tarif }));
        // In one transaction the contract is stored, its acts are created, and it is stored again
        // so that the act links used just after (OutActInfo) and read back by Reload are kept.
        TransactionHelper.InTransaction(t => { contract.DBItem.Update(t); contract.CreateOrUpdateActs(t); contract.DBItem.Update(t); });
        // The hand-over act at 1000 km and client time Start; the next test sees it as
        // BeginMilleage 1000 and the state TransferToClient.
        V100("ActApi.SaveAct", contract.OutActInfo.ObjectId, ActForm(ActTypes.Out, contract, 1000, Start));
        return Reload(contract);
    }

    [Fact]
    public void Acts_HandOverAndReturn_MoveTheContractAndItsMileage()
    {
        var contract = Handed(Client("app-5"), Car());
        Assert.Equal((XPContractStates.TransferToClient, 1000L), (contract.ProkatContractState, contract.BeginMilleage));
        var inAct = contract.InActInfo.ObjectId;
        // Only validates: a return at 900 km, below the out act's 1000, gets an error on
        // txtMilliage and saves nothing.
        var low = (ValidationSummary)CommonApi.Call(100, "ActApi.Validate", new ValidateObjectInputParams { CurrentUser = Admin, OperationCode = "ActApi.SaveAct", Vals = ActForm(ActTypes.In, contract, 900, DateTime.Now, 1000) });
        Assert.Equal("не может быть меньше пробега в акте передачи", low.Results["txtMilliage"].ErrorDesription);

        // The return is saved as a draft at 1350 km, half an hour back, so it takes effect only
        // when the client signs it next.
        V100("ActApi.SaveDraftAct", inAct, ActForm(ActTypes.In, contract, 1350, DateTime.Now.AddMinutes(-30), 1000));
        CommonApi.Call(0, "AcceptAct", new { ClientIntegrationId = "app-5", ObjectId = inAct }); // the client signs the return in the app
        contract = Reload(contract);
        // Signing moves the contract to ReturnedFromClient, sets its end mileage from the act and
        // fills the act.
        Assert.Equal((XPContractStates.ReturnedFromClient, 1350L, ActStates.Filled), (contract.ProkatContractState, contract.EndMilleage, contract.InActInfo.State));
        // GetActInfo is asked by contract id, with the act type In as the descriptor.
        var info = (MELVANOR.Common.IntegrationApi.V0.Dto.Params.GetActInfoOutputDto)CommonApi.Call(0, "GetActInfo", new { ClientIntegrationId = "app-5", ObjectId = contract.ItemID, ObjectDescriptorLong = (long)ActTypes.In });
        Assert.Equal(1350, info.Mileage);
    }

    [Fact]
    public void ContractExtend_FromTheApp_PricesTheExtraDaysAndMovesTheEnd()
    {
        var contract = Handed(Client("app-6"), Car());
        // Two days past the current end.
        var to = contract.DateTimeTo.AddDays(2);
        var price = (MELVANOR.Common.IntegrationApi.V0.Dto.Params.ContractExtend.CalculateContractExtendOutputDto)CommonApi.Call(0, "CalculateContractExtend", new { ClientIntegrationId = "app-6", ObjectId = contract.ItemID, ExtendTo = to });
        // Each extra day costs 3000*0.9 = 2700, so 2 × 2700 = 5400.
        Assert.Equal((2700, 5400, 2), (price.CalcResult.CurrentPrice, price.CalcResult.DogovorSumm, price.CalcResult.EstimatedDaysCount)); // days 2-3 of the formula

        // Unlike CalculateContractExtend, which only prices, this call moves the end and charges
        // the extension.
        CommonApi.Call(0, "ContractExtend", new { ClientIntegrationId = "app-6", ObjectId = contract.ItemID, ExtendTo = to });
        contract = Reload(contract);
        Assert.Equal(to, contract.DateTimeTo);
        // The contract's charges add up to just the 5400 of the extension.
        Assert.Equal(5400, contract.GetAllContractCalculations(true, null).Sum(c => c.Sum));
    }

    [Fact]
    public void CloseContract_ChargesTheExtrasAndKeepsTheServices()
    {
        var contract = Handed(Client("app-7"), Car());
        var wash = new ServicePriceItem { ServiceId = 9, Code = "wash", ServiceTitle = "Мойка", UnitType = "шт.", Count = 1, BasePrice = 800 };
        // The extras are 1000 of extra base sum for over-mileage plus the wash service at 800, so
        // infoResultSumm is 1000 + 800 = 1800; chbNonAutoCalc "0" leaves automatic calculation on.
        V100("XPContractApi.CloseContract", contract.ItemID, new Dictionary<string, string>
        {
            ["txtUpBaseSum"] = "1000", ["txtUpBaseSumComment"] = "перепробег", ["txtUpAddServicesSum"] = "0", ["ctrlAddServices"] = Json(new[] { wash }), ["chbNonAutoCalc"] = "0",
            ["txtAddServicesSum"] = "800", ["infoResultSumm"] = "1800", ["_deltaIntervalString"] = "", ["_closedMilleageLimit"] = "600", ["_recalcResult"] = Json(new RentCalculatorResult())
        });
        contract = Reload(contract);
        Assert.Equal(DogovorState.ContractClosed, contract.State);
        // Sorted, so the check does not depend on the order of the two charges.
        Assert.Equal(new[] { 800d, 1000 }, contract.GetAllContractCalculations(true, null).Select(c => c.Sum).OrderBy(x => x));
        Assert.Equal("Мойка", Assert.Single(contract.ClosedServicesList).ServiceTitle);
    }

    [Fact]
    public void MoneyMove_FromTheDepositToTheClientAccount_NotBeyondTheDeposit()
    {
        var client = Client("app-8");
        var contract = Handed(client, Car());
        // 7000 paid into the contract's deposit, the source the moves below draw on.
        new PaymentItemsFactory().AddPayment(MoneyDirection.OnpaymentDogovor, "", contract, null, client, DateTime.Today, null, XL.Base.PaymentCategories.PaysStandartCategories.DogovorDeposit,
            "", 1, "admin", "залог", 7000, 1, "", null, 1, 1);
        // The after-sums are sent as 0.
        Dictionary<string, string> Move(InnerSourceTypes from, InnerSourceTypes to, int sum) => new()
        {
            ["_fromSource"] = ((int)from).ToString(), ["_toSource"] = ((int)to).ToString(), ["CurrentSum"] = sum.ToString(), ["_fromAfterSum"] = "0", ["_toAfterSum"] = "0", ["CurrentFilial"] = "1"
        };
        V100("XPContractMoneyApi.Move", contract.ItemID, Move(InnerSourceTypes.Zalog, InnerSourceTypes.LitsSchet, 3000));
        V100("XPContractMoneyApi.Move", contract.ItemID, Move(InnerSourceTypes.LitsSchet, InnerSourceTypes.Zalog, 1000));
        // The deposit is 7000 - 3000 + 1000 = 5000 and the client account 3000 - 1000 = 2000.
        Assert.Equal((5000d, 2000m), (contract.GetMoneyInfo(null).AviableDepositSum, client.GetClientAccountCurrentBalance(0, null)));
        // Moving 9000 out of the 5000 left would make the deposit negative, so the move is refused
        // with that message.
        var refused = Assert.Throws<Exception>(() => V100("XPContractMoneyApi.Move", contract.ItemID, Move(InnerSourceTypes.Zalog, InnerSourceTypes.LitsSchet, 9000)));
        Assert.Equal("баланс источника после совершения операции не может быть отрицательным", refused.Message);
    }

    [Fact]
    public void ClientContracts_AreFoundByClientAndState_ForTheAppAndPhoneCalls()
    {
        var client = Client("app-1");
        // Each contract gets its own car; П-13 belongs to another client.
        var contracts = new[] { StoredContract(client, Car(), "П-11"), StoredContract(client, Car(), "П-12") };
        StoredContract(Client("app-2"), Car(), "П-13");
        var draft = StoredContract(client, Car(), "П-14");
        // П-14 is saved again after its switch to Draft, so the store holds it as a draft.
        draft.State = DogovorState.Draft;
        ItemsStore.Save(draft.DBItem);

        var app = (MELVANOR.Common.IntegrationApi.V0.Dto.Params.GetClientContractsOutputDto)CommonApi.Call(0, "GetClientContracts", new { ClientIntegrationId = "app-1" });
        // The app sees only the client's open П-11 and П-12, not the draft or the other client's
        // contract.
        Assert.Equal(new[] { "П-11", "П-12" }, app.Contracts.Select(c => c.ContractNumber).OrderBy(n => n));
        // Phone-call binding finds the same two contracts.
        var bound = StrategyHelper.Instance.PhoneCallBindingStrategyByCollections(client, null);
        Assert.Equal(contracts.Select(c => c.ItemID), bound.Select(o => o.BaseObjectId).OrderBy(id => id));
        var moduleDtos = StrategyHelper.Instance.GetActualClientsContractsDtoStrategy(client.ID, false, null, null); // through the contracts module's procedure
        Assert.Equal(contracts.Select(c => c.ItemID), moduleDtos.Select(d => d.BaseObjectId).OrderBy(id => id));
    }

    [Fact]
    public void ContractInfo_SumsTheContractChargesAndPayments()
    {
        var client = Client("app-3");
        var contract = StoredContract(client, Car(), "П-21");
        // A 9000 charge and a 4000 payment, both in the default services category.
        new CalculationItemsFactory().AddCalculation(1, 1, MoneyDirection.Payment, "", contract, categoryId: XL.Base.PaymentCategories.Config.PaysCategoryDefaultServices, sumForOperation: 9000);
        new PaymentItemsFactory().AddPayment(MoneyDirection.Payment, "", contract, null, client, DateTime.Now, null, XL.Base.PaymentCategories.Config.PaysCategoryDefaultServices,
            "", 1, "admin", "аренда", 4000, 1, "", null, 1, 1);

        var info = (MELVANOR.Common.IntegrationApi.V0.Dto.Params.GetContractInfoOutputDto)CommonApi.Call(0, "GetContractInfo", new { ClientIntegrationId = "app-3", ObjectId = contract.ItemID });
        var money = (ProkatMoneyInfoDto)info.MoneyInfo;
        Assert.Equal(9000, Assert.Single(info.ContractCalculations).Sum);
        Assert.Equal((9000d, 4000d), (money.RentSumInfo.CalculatedSum, money.RentSumInfo.PaydSum));
        // The 4000 counts as paid, yet the total of unpaid charges stays at the full 9000.
        Assert.Equal(9000, money.NotPaydCalculationsSumTotal);
        Assert.Equal("П-21", info.ContractInfo.ContractNumber);
    }

    [Fact]
    public void ContractInfo_LeavesTheBonusesOutOfTheOtherServices()
    {
        var client = Client("app-13");
        var contract = StoredContract(client, Car(), "П-22");
        // The charge and the payment of 500 are both in the client bonus category.
        var bonus = XL.Base.PaymentCategories.Config.PaysCategoryClientBonus;
        new CalculationItemsFactory().AddCalculation(1, 1, MoneyDirection.Payment, "", contract, categoryId: bonus, sumForOperation: 500);
        new PaymentItemsFactory().AddPayment(MoneyDirection.Payment, "", contract, null, client, DateTime.Now, null, bonus, "", 1, "admin", "бонусы", 500, 1, "", null, 1, 1);

        var info = (MELVANOR.Common.IntegrationApi.V0.Dto.Params.GetContractInfoOutputDto)CommonApi.Call(0, "GetContractInfo", new { ClientIntegrationId = "app-13", ObjectId = contract.ItemID });
        var other = ((ProkatMoneyInfoDto)info.MoneyInfo).OtherSumInfo;
        // Neither bonus sum shows up under other services.
        Assert.Equal((0d, 0d), (other.CalculatedSum, other.PaydSum));
    }

    [Fact]
    public void AutoInfo_OfAStoredCar()
    {
        var car = Car();
        // Version 500 of the API; the price 3000 is the one Car() set, and a car with no files
        // gives an empty list.
        var dto = (MELVANOR.Common.IntegrationApi.V500.Dto.AutoDto)CommonApi.Call(500, MELVANOR.Common.IntegrationApi.XPApiMethods.GetAutoInfo, new { ObjectId = car.ItemID });
        Assert.Equal((car.ItemID, 3000L), (dto.ItemID, dto.DefaultPrice));
        Assert.Empty(dto.Files);
    }

    [Fact]
    public void AutosList_ShowsTheBrandInTheBrandColumn()
    {
        var car = Car();
        car.ModInfo = new XL.Spec.Classes.ModificationInfo { Marka = new() { title = "Lada" }, Model = new() { title = "Vesta" } };
        car.CustomCode2 = "K2";
        // The row is rendered with the all-by-unit permission level.
        var row = new MELVANOR.Common.Modules.Auto.AutoDtoFactory().RenderTableRow(Admin, XL.Base.UserRoles.RoleModuleSettings.CommonPermitionLevels.AllByUnit, car, out _);
        // The cell is found by its column id and holds the brand, not the model Vesta or the code
        // K2 also set on the car.
        Assert.Equal("Lada", row.Cells.Single(c => c.ColumnId == "f48c1f89-46fc-40e1-bd21-75d3a62c36b2").Value);
    }

    [Fact]
    public void SmsEventsContractQuery_KeepsToTheGivenClient()
    {
        var car = Car();
        var (client, other) = (Client("app-15"), Client("app-16"));
        var own = StoredContract(client, car, "С-1");
        // The second contract is on the same car, so only the client filter can tell the two
        // apart.
        StoredContract(other, car, "С-2");
        // The query takes filial 1 and the client's id as its last argument.
        var query = SmsHelper.ContractsQueryBuilderForSmsEvents(XL.Base.UserRoles.RoleModuleSettings.CommonPermitionLevels.AllByUnit, 1, new List<long> { 1 }, "", "", client.ID);
        Assert.Equal(new[] { own.ItemID }, new XPContractItemsFactory().GetByFilter(query).Select(c => c.ItemID));
    }

    [Fact]
    public void Act_EmptyForm_IsRefusedByItsFieldChecks()
    {
        Assert.Equal("", Started.Value);
        // A form with no values at all.
        var form = new ValidateObjectInputParams { CurrentUser = new User { ID = 1 }, ObjectId = 1, OperationCode = "ActApi.SaveAct" };
        var summary = (ValidationSummary)CommonApi.Call(100, "ActApi.Validate", form);
        Assert.False(summary.TotalOk);
        Assert.Equal(FieldValidStates.Error, summary.Results["ActType"].State);
        // Saving the same form throws a general validation message instead of returning field
        // errors.
        Assert.Equal("Объект не прошёл валидацию", Assert.Throws<Exception>(() => CommonApi.Call(100, "ActApi.SaveAct", form)).Message);
    }

    [Fact]
    public void SearchAutos_SelectsTheCarsOfTheFilter()
    {
        // Car() already stored these cars, so the brand and price changes below need Update() to
        // reach the store.
        Car(); // a car of no brand
        var kia = Car();
        kia.ModInfo = new XL.Spec.Classes.ModificationInfo { Marka = new XL.Spec.Classes.SpecItem { title = "Kia" }, PowerLsValue = 120 };
        var bmw = Car();
        (bmw.ModInfo, bmw.DefaultPrice) = (new XL.Spec.Classes.ModificationInfo { Marka = new XL.Spec.Classes.SpecItem { title = "BMW" }, PowerLsValue = 250 }, 9000);
        kia.Update(); bmw.Update();
        IEnumerable<long> Search(object filter) => (IEnumerable<long>)CommonApi.Call(500, MELVANOR.Common.IntegrationApi.XPApiMethods.SearchAutos, filter);
        Assert.Equal(new[] { kia.ItemID }, Search(new { Brands = new[] { "Kia" } }));
        // Only the BMW's 9000 is at or above 8000; the other cars cost 3000.
        Assert.Equal(new[] { bmw.ItemID }, Search(new { DefaultPriceFrom = 8000 }));
    }

    [Fact]
    public void ContractsModule_AppliesTheListFilter()
    {
        var client = Client("app-9");
        var wanted = StoredContract(client, Car(), "М-31");
        StoredContract(client, Car(), "М-32");
        // The smart filter text matches М-31 but not М-32.
        var request = new XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Core.GetCoreModuleObjectsDtoRequest { Filter = new() { ["txtSmartFilter"] = "М-31" } };
        var page = (GetBaseXPContractsModuleResponceDto)CommonApi.Call(100, "GetBaseXPContractsModule", request);
        Assert.Equal(new[] { wanted.ItemID }, page.Items.Select(c => c.BaseObjectId));
    }

    [Fact]
    public void ClientFines_TheClientsOwnNewestFirst_WithTheirPictures()
    {
        var client = Client("app-10");
        var fines = new VehicleFineItemsFactory();
        var old = new XL.Base.VehicleFines.VehicleFine { ClientCode = client.ID, ExternalCreationDateTime = DateTime.Today.AddDays(-3), DocumentNumberString = "Ш-1" };
        old.FineData = new XL.Base.VehicleFines.FineData { Pictures = new() { new() { Url = "http://img/1.jpg" } } };
        fines.Add(old);
        // Ш-2 is newer than Ш-1, and Ш-3 below, the newest, belongs to another client.
        fines.Add(new XL.Base.VehicleFines.VehicleFine { ClientCode = client.ID, ExternalCreationDateTime = DateTime.Today.AddDays(-1), DocumentNumberString = "Ш-2" });
        fines.Add(new XL.Base.VehicleFines.VehicleFine { ClientCode = Client("app-11").ID, ExternalCreationDateTime = DateTime.Today, DocumentNumberString = "Ш-3" });

        var list = (MELVANOR.Common.IntegrationApi.V0.Dto.Params.GetClientFinesOutputDto)CommonApi.Call(0, "GetClientFines", new { ClientIntegrationId = "app-10" });
        // Newest first, with the other client's fine left out.
        Assert.Equal(new[] { "Ш-2", "Ш-1" }, list.Fines.Select(f => f.DocumentNumber));
        // The images come from the older fine's data.
        Assert.Equal(new[] { "http://img/1.jpg" }, (List<string>)CommonApi.Call(0, "GetClientFineImages", new { ClientIntegrationId = "app-10", ObjectId = old.ItemID }));
    }

    [Fact]
    public void ClientFine_CountsTheDaysLeftOfItsDiscount()
    {
        var client = Client("app-14");
        // A charge of the client alone, not tied to a contract.
        var calc = new CalculationItemsFactory().AddCalculation(1, 1, MoneyDirection.Payment, "", null, client: client, sumForOperation: 1000);
        calc.DiscountDate = DateTime.Today.AddDays(5);
        // Modify stores the discount date set after AddCalculation.
        new CalculationItemsFactory().Modify(calc);
        var fine = new XL.Base.VehicleFines.VehicleFine { ClientCode = client.ID, PaymentCode = calc.ItemID, DocumentNumberString = "Ш-4" };
        // PaymentCode links the fine to that charge.
        new VehicleFineItemsFactory().Add(fine);

        var dto = (FineDto)CommonApi.Call(0, "GetClientFine", new { ClientIntegrationId = "app-14", ObjectId = fine.ItemID });
        // The discount date is today plus 5, so 5 days are left.
        Assert.Equal(5, dto.DiscountEffectCountDays);
    }

    [Fact]
    public void GeovisorViolation_InTheCity_CountsDoublePoints()
    {
        Assert.Equal("", Started.Value);
        // An excess of 25 over a limit of 60 falls in the band above 20 up to 40; that limit
        // equals Geovisor's default MaxSpeedInCity of 60.
        var violation = new XL.Base.Geovisor.Kenejda.KenejdaSrv { BeginTime = DateTime.Now.AddHours(-1), MaxLimitSpeed = 60, DifferenceSpeed = 25, JsonBodyResponse = "{}" };
        new XL.Base.Geovisor.GeovisorFactory().Add(violation);
        // The half-hour task processes the stored violation, which is then read back by id.
        new XPHalfHourCustomTasks().BindKenejdaServiceDataWithAuto();
        violation = new XL.Base.Geovisor.GeovisorFactory().GetById(violation.ItemID);
        Assert.True(violation.IsInCity);
        Assert.Equal(2m, violation.ClientPoint); // MultiplierUpTo40 = 1, doubled in the city
    }

    [Fact]
    public void UpdateContract_WithAutoPayment_PaysTheDueRentFromTheClientAccount()
    {
        // A static setting that stays "1" for the tests that run later in the same process.
        XL.Base.Money.Config.CreateAutoPayments = "1";
        var client = Client("app-12");
        var contract = Handed(client, Car());
        // A rent charge of 2700 due yesterday.
        var rent = new CalculationItemsFactory().AddCalculation(1, 1, MoneyDirection.Income, "", contract, categoryId: XL.Base.PaymentCategories.Config.PaysCategoryDefaultServices,
            sumForOperation: 2700, accountingDate: DateTime.Today.AddDays(-1), amountIntervalBegin: DateTime.Today.AddDays(-1));
        // 5000 onto the client's account, not the contract, which is the money the auto payment
        // draws on.
        new PaymentItemsFactory().AddPayment(MoneyDirection.OnpaymentDogovor, "", null, null, client, DateTime.Today, null, XL.Base.PaymentCategories.Config.PaysCategoryClientsDeposit,
            "", 1, "admin", "на счёт", 5000, 1, "", null, 1, 1);
        var form = new Dictionary<string, string>
        {
            ["needResetNotSyncDeliveries"] = "0", ["txtRentWithBuyCountMonth"] = "0", ["txtRentWithBuyTotalContractSum"] = "0", ["txtInformPhoneNumber"] = "+79161234567",
            ["ddlReturnedFilial"] = "1", ["ddlCompanies"] = "1", ["ddlUsingTerritory"] = "{}", ["infoDates_StartDate"] = Time(contract.DateTimeFrom), ["infoDates_EndDate"] = Time(contract.DateTimeTo),
            ["txtReturnDepositDaysCount"] = "0", ["txtZalogSumm"] = "0", ["chbAutoPayment"] = "1", ["chbAutomaticVehicleDisable"] = "0", ["checkBox1"] = "0", ["ddlContractMethodOfUse"] = "personal",
            ["ddlTarifs"] = Json(contract.Tarif.TarifDto), ["ctrlReturnAddress_Checked"] = "0", ["ddlSpliPeriodType"] = "0", ["driversCollection"] = client.ID.ToString()
        };
        // Attributes 1 to 10 get "-".
        for (var i = 1; i <= 10; i++) form["txtAttr" + i] = "-";
        V100("XPContractApi.UpdateContract", contract.ItemID, form);
        Assert.Equal(0, new CalculationItemsFactory().GetById(rent.ItemID).ToPaymentSum);
        // The update paid the due rent from the account: 5000 - 2700 = 2300 is left.
        Assert.Equal(2300m, client.GetClientAccountCurrentBalance(0, null));
    }
}
