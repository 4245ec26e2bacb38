/*
 * Seeds the module list settings store. It writes grid column layouts for named lists and creates
 * empty per-module lists, one public method per batch. Each public method calls
 * TransactionHelper.InTransaction with the caller's optional transaction and builds a new
 * ModuleListSettingsFactory. For every ListId it first calls GetSettingsByList; only when that
 * returns null does it call Create, set ModuleId, Description, ListId and Data, and then Add.
 * Rerunning a method leaves records that already exist as they are, except in InitRepairsLists,
 * which rewrites an existing AutoRepairsList. InitSomeNewLists and InitRepairsLists both target
 * AutoRepairsList, so which one runs first decides the record's initial contents.
 */
using System.Data;
using XL.Base.Common.Transactions;
using XL.Base.Modules.ModuleListSettngs;

namespace MELVANOR.Common.DbMigrations.ModulesLists
{
    /// <summary>
    /// Static holder for the seeding steps. It has no fields, so the database contents alone decide
    /// which records each call inserts or changes.
    /// </summary>
    public static class Actual
    {
        /// <summary>
        /// Creates two contract lists under BaseXPContractModule, DailyPlanOutContracts and
        /// DailyPlanInContracts, if they are missing. Both layouts reuse the same column Ids for
        /// Автомобиль, Клиент, Начало, Конец and Дней. The In layout inserts an extra План column
        /// at Position 5, which pushes every later column down by one: Начислено moves from 5 to 6
        /// and Доставка/Забор from 8 to 9. The transaction parameter defaults to null and is passed
        /// through to InTransaction unchanged.
        /// </summary>
        public static void InitDailyPlanLists(IDbTransaction transaction = null)
        {
            // The lambda works only with the t that InTransaction supplies, never with the raw
            // transaction parameter. This keeps the existence checks and the inserts below on the
            // same transaction object.
            TransactionHelper.InTransaction(t =>
            {
                // A new factory is built for each method call and gets t on every call, so no
                // factory instance is shared between the seeding methods.
                var listsFactory = new ModuleListSettingsFactory();

                // Existence is keyed on ListId alone. If any record with this ListId is found,
                // whatever its ModuleId or Data, the whole block is skipped and that record keeps
                // its current layout.
                if (listsFactory.GetSettingsByList("DailyPlanOutContracts", t) == null)
                {
                    // The object returned by Create has its four fields set below and is then
                    // handed to Add. Leaving one of them unset would store that field in whatever
                    // state Create left it.
                    var list = listsFactory.Create();

                    // ModuleId and ListId are independent. Several lists in this file share
                    // BaseXPContractModule, while ListId is the key that GetSettingsByList looks
                    // up.
                    list.ModuleId = "BaseXPContractModule";
                    list.Description = "План на день. Список договоров на выдачу";
                    list.ListId = "DailyPlanOutContracts";
                    // JSON array of nine column descriptors with Positions 0 through 8. Each entry
                    // has a fixed Id, Position, Title, DisplayTitle, Width, IsUsage,
                    // IsColorForAllRow, IsSorted with SortedDirection, and IsBasicColumn. In this
                    // layout Начало at Position 2 is the only entry with IsSorted true. Баланс and
                    // Доставка/Забор are the two entries with IsBasicColumn false.
                    list.Data = "[{\"Id\":\"2A848A21-444C-4938-B33F-AA4BAFF55429\",\"Position\":0,\"Title\":\"Автомобиль\",\"DisplayTitle\":\"Автомобиль\",\"Width\":300,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"792F2D1F-C679-461F-856F-EF635D2DEE69\",\"Position\":1,\"Title\":\"Клиент\",\"DisplayTitle\":\"Клиент\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"2CA03DCC-A232-49E7-A3E6-B3BA28899DA1\",\"Position\":2,\"Title\":\"Начало\",\"DisplayTitle\":\"Начало\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":1,\"IsBasicColumn\":true},{\"Id\":\"91146658-FF5A-4E72-8E92-772C48E7CF9D\",\"Position\":3,\"Title\":\"Конец\",\"DisplayTitle\":\"Конец\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"9DF600F1-03C1-47A5-9979-F9C4EBB4EFDD\",\"Position\":4,\"Title\":\"Дней\",\"DisplayTitle\":\"Дней\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"D5722E06-0008-429D-887F-39FE6ACC235D\",\"Position\":5,\"Title\":\"Начислено\",\"DisplayTitle\":\"Начислено\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"833A18B0-4E2E-4824-8DAD-7914EC5EA81F\",\"Position\":6,\"Title\":\"Залог\",\"DisplayTitle\":\"Залог\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"04935D95-701F-4DA7-99EF-061FF72613D6\",\"Position\":7,\"Title\":\"Баланс\",\"DisplayTitle\":\"Баланс\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"F388248C-8529-41E8-925B-115ED6EE4275\",\"Position\":8,\"Title\":\"Доставка/Забор\",\"DisplayTitle\":\"Доставка/Забор\",\"Width\":170,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false}]";

                    // Add gets the same t that the GetSettingsByList check used, so the insert and
                    // its check share one transaction.
                    listsFactory.Add(list, t);
                }

                // Same check-then-create pattern as above, using a separate ListId. The first
                // list's presence or absence has no effect on whether this one is created.
                if (listsFactory.GetSettingsByList("DailyPlanInContracts", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "BaseXPContractModule";
                    list.Description = "План на день. Список договоров на возврат";
                    list.ListId = "DailyPlanInContracts";
                    // Ten descriptors with Positions 0 through 9. The sorted column here is Конец
                    // at Position 3, not Начало as in the out-list. План at Position 5 is narrower
                    // (Width 50) than its neighbours and has IsBasicColumn false.
                    list.Data = "[{\"Id\":\"2A848A21-444C-4938-B33F-AA4BAFF55429\",\"Position\":0,\"Title\":\"Автомобиль\",\"DisplayTitle\":\"Автомобиль\",\"Width\":300,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"792F2D1F-C679-461F-856F-EF635D2DEE69\",\"Position\":1,\"Title\":\"Клиент\",\"DisplayTitle\":\"Клиент\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"2CA03DCC-A232-49E7-A3E6-B3BA28899DA1\",\"Position\":2,\"Title\":\"Начало\",\"DisplayTitle\":\"Начало\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"91146658-FF5A-4E72-8E92-772C48E7CF9D\",\"Position\":3,\"Title\":\"Конец\",\"DisplayTitle\":\"Конец\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":1,\"IsBasicColumn\":true},{\"Id\":\"9DF600F1-03C1-47A5-9979-F9C4EBB4EFDD\",\"Position\":4,\"Title\":\"Дней\",\"DisplayTitle\":\"Дней\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"849C74C6-37BF-424E-BEEE-9FC7FBE09166\",\"Position\":5,\"Title\":\"План\",\"DisplayTitle\":\"План\",\"Width\":50,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"D5722E06-0008-429D-887F-39FE6ACC235D\",\"Position\":6,\"Title\":\"Начислено\",\"DisplayTitle\":\"Начислено\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"833A18B0-4E2E-4824-8DAD-7914EC5EA81F\",\"Position\":7,\"Title\":\"Залог\",\"DisplayTitle\":\"Залог\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"04935D95-701F-4DA7-99EF-061FF72613D6\",\"Position\":8,\"Title\":\"Баланс\",\"DisplayTitle\":\"Баланс\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"F388248C-8529-41E8-925B-115ED6EE4275\",\"Position\":9,\"Title\":\"Доставка/Забор\",\"DisplayTitle\":\"Доставка/Забор\",\"Width\":170,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false}]";

                    listsFactory.Add(list, t);
                }
            }, transaction);
        }

        /// <summary>
        /// Creates six search and client-activity lists across four ModuleIds: RequestsModule,
        /// ClientsModule, AutosModule and BaseXPContractModule. Each list is created only if its
        /// ListId is missing, so a partial earlier run only fills in the lists that are still
        /// absent.
        /// </summary>
        public static void InitSearchAndActivitiesLists(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var listsFactory = new ModuleListSettingsFactory();

                // Checked on ListId only, as in every block here. An existing SearchRequests
                // record registered under another module would also cause this block to be
                // skipped.
                if (listsFactory.GetSettingsByList("SearchRequests", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "RequestsModule";
                    list.Description = "Поиск заявок";
                    list.ListId = "SearchRequests";
                    // Eight descriptors with Positions 0 through 7, sorted on Дата создания with
                    // SortedDirection -1. Сотрудник is the only entry with IsBasicColumn false.
                    // The same Id strings for Номер, Дата создания, Услуга, Результат обработки
                    // and Сотрудник are reused by the request lists further down.
                    list.Data = "[{\"Id\":\"52EB3E26-5AD1-417D-9E87-B8D8B21C7203\",\"Position\":0,\"Title\":\"Номер\",\"DisplayTitle\":\"Номер\",\"Width\":80,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"04052E81-A8B2-4A76-9C80-36E26603E8C8\",\"Position\":1,\"Title\":\"Дата создания\",\"DisplayTitle\":\"Дата создания\",\"Width\":110,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"12799EA1-EF44-4A39-B76F-01C9AF0DBD2C\",\"Position\":2,\"Title\":\"Услуга\",\"DisplayTitle\":\"Услуга\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"719E4F43-00F2-4497-B8C4-231BCE8F7467\",\"Position\":3,\"Title\":\"Результат обработки\",\"DisplayTitle\":\"Результат обработки\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"91EF6CB1-DB43-4111-B260-3771B138CF6A\",\"Position\":4,\"Title\":\"Контакт\",\"DisplayTitle\":\"Контакт\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"08FAD8BF-421C-48D7-AA3B-EF06C766B79A\",\"Position\":5,\"Title\":\"Телефон\",\"DisplayTitle\":\"Телефон\",\"Width\":110,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"B6417C3F-D13B-4900-B38F-9BF45F4B9BD4\",\"Position\":6,\"Title\":\"Сотрудник\",\"DisplayTitle\":\"Сотрудник\",\"Width\":150,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"E475D0AC-2370-456C-AE41-0943750A5022\",\"Position\":7,\"Title\":\"Дата изменения\",\"DisplayTitle\":\"Дата изменения\",\"Width\":150,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true}]";

                    listsFactory.Add(list, t);
                }

                if (listsFactory.GetSettingsByList("SearchClients", t) == null)
                {
                    var list = listsFactory.Create();

                    // This list belongs to ClientsModule, so it is the one entry in this method
                    // outside the request, auto and contract modules.
                    list.ModuleId = "ClientsModule";
                    list.Description = "Поиск клиентов";
                    list.ListId = "SearchClients";
                    // Eight descriptors, sorted on ФИО with SortedDirection -1. Категория, Баланс,
                    // Счет and Долг have IsBasicColumn false. Some Id strings are in lower case
                    // and others in upper case; they are stored exactly as written here.
                    list.Data = "[{\"Id\":\"90F59641-CB05-453C-81A3-1637B8EAC316\",\"Position\":0,\"Title\":\"Код\",\"DisplayTitle\":\"Код\",\"Width\":70,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"DD4201CA-89B3-4096-9088-435F5C7DF734\",\"Position\":1,\"Title\":\"Тип клиента\",\"DisplayTitle\":\"Тип клиента\",\"Width\":100,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"33C4D7CA-30FC-4026-BBAA-82F92D09D732\",\"Position\":2,\"Title\":\"ФИО\",\"DisplayTitle\":\"ФИО\",\"Width\":300,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"693FBB4C-EBFB-4A0E-8ED7-3A7137955312\",\"Position\":3,\"Title\":\"Категория\",\"DisplayTitle\":\"Категория\",\"Width\":100,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"635842e6-9e23-4e26-9ca9-8e52bbc88534\",\"Position\":4,\"Title\":\"Баланс\",\"DisplayTitle\":\"Баланс\",\"Width\":80,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"F8316F5E-5C2E-4869-8FDF-D90C3FD7E346\",\"Position\":5,\"Title\":\"Счет\",\"DisplayTitle\":\"Счет\",\"Width\":80,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"e64160db-b11a-40fd-9f0a-614a2b8cb94d\",\"Position\":6,\"Title\":\"Долг\",\"DisplayTitle\":\"Долг\",\"Width\":80,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"6E341654-42AF-45F6-ABF3-AFDF78C22F60\",\"Position\":7,\"Title\":\"Телефон\",\"DisplayTitle\":\"Телефон\",\"Width\":110,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true}]";

                    listsFactory.Add(list, t);
                }

                if (listsFactory.GetSettingsByList("ClientActivitiesRequests", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "RequestsModule";
                    list.Description = "Активности клиента. Список заявок";
                    list.ListId = "ClientActivitiesRequests";
                    // Seven descriptors. The first five reuse the SearchRequests Ids, but here
                    // Номер carries IsSorted true with SortedDirection -1 instead of Дата
                    // создания. The last two entries, Обратная связь and Напоминание, have IsUsage
                    // false.
                    list.Data = "[{\"Id\":\"52EB3E26-5AD1-417D-9E87-B8D8B21C7203\",\"Position\":0,\"Title\":\"Номер\",\"DisplayTitle\":\"Номер\",\"Width\":80,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"04052E81-A8B2-4A76-9C80-36E26603E8C8\",\"Position\":1,\"Title\":\"Дата создания\",\"DisplayTitle\":\"Дата создания\",\"Width\":110,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"12799EA1-EF44-4A39-B76F-01C9AF0DBD2C\",\"Position\":2,\"Title\":\"Услуга\",\"DisplayTitle\":\"Услуга\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"719E4F43-00F2-4497-B8C4-231BCE8F7467\",\"Position\":3,\"Title\":\"Результат обработки\",\"DisplayTitle\":\"Результат обработки\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"B6417C3F-D13B-4900-B38F-9BF45F4B9BD4\",\"Position\":4,\"Title\":\"Сотрудник\",\"DisplayTitle\":\"Сотрудник\",\"Width\":150,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"AD000FB1-29A6-4B7F-AA4B-E7A109A1861D\",\"Position\":2,\"Title\":\"Обратная связь\",\"DisplayTitle\":\"Обратная связь\",\"Width\":140,\"IsUsage\":false,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":1,\"IsBasicColumn\":false},{\"Id\":\"4E69D45A-82D3-45E5-800A-C478D25C1DD9\",\"Position\":4,\"Title\":\"Напоминание\",\"DisplayTitle\":\"Напоминание\",\"Width\":120,\"IsUsage\":false,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false}]";

                    listsFactory.Add(list, t);
                }

                if (listsFactory.GetSettingsByList("SearchAuto", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "AutosModule";
                    list.Description = "Поиск ТС";
                    list.ListId = "SearchAuto";
                    // Nine descriptors, sorted on Статус at Position 5 with SortedDirection 1.
                    // Залог, Возврат, Резерв and Ближайшее время have IsBasicColumn false. None of
                    // the column Ids match those of the contract lists.
                    list.Data = "[{\"Id\":\"6EE03E1B-ED95-4E68-91FC-1E555BA340A5\",\"Position\":0,\"Title\":\"Автомобиль\",\"DisplayTitle\":\"Автомобиль\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"3E71F7F0-45B3-4AE7-B416-2E9438496CBC\",\"Position\":1,\"Title\":\"Госномер\",\"DisplayTitle\":\"Госномер\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"1650422a-14db-46a7-862b-69776cf4f092\",\"Position\":2,\"Title\":\"Год\",\"DisplayTitle\":\"Год\",\"Width\":50,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"7B95AE9D-800D-474A-BF61-91DCBD43C3E4\",\"Position\":3,\"Title\":\"Цена\",\"DisplayTitle\":\"Цена\",\"Width\":85,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"5B3A2E41-15EB-4E61-86D6-623BC256F7C8\",\"Position\":4,\"Title\":\"Залог\",\"DisplayTitle\":\"Залог\",\"Width\":80,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"7BDA7C1F-246E-4FED-8F73-661551A72AC1\",\"Position\":5,\"Title\":\"Статус\",\"DisplayTitle\":\"Статус\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":1,\"IsBasicColumn\":true},{\"Id\":\"2FE9E879-279D-4C56-9F93-E1A5E35E3306\",\"Position\":6,\"Title\":\"Возврат\",\"DisplayTitle\":\"Возврат\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"6caef746-786a-4eaa-8338-c28d98a06367\",\"Position\":7,\"Title\":\"Резерв\",\"DisplayTitle\":\"Резерв\",\"Width\":150,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"c503867e-e2b1-4575-806d-2cff4a79b831\",\"Position\":8,\"Title\":\"Ближайшее время\",\"DisplayTitle\":\"Ближайшее время\",\"Width\":140,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false}]";

                    listsFactory.Add(list, t);
                }

                if (listsFactory.GetSettingsByList("SearchContracts", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "BaseXPContractModule";
                    list.Description = "Поиск договоров";
                    list.ListId = "SearchContracts";
                    // Ten descriptors ending with Клиент. All of them have IsBasicColumn true, and
                    // Статус is the one with IsSorted true. The Ids for Автомобиль, Начало, Конец,
                    // Начислено, Залог and Клиент match those used in the daily plan lists above.
                    list.Data = "[{\"Id\":\"2A848A21-444C-4938-B33F-AA4BAFF55429\",\"Position\":0,\"Title\":\"Автомобиль\",\"DisplayTitle\":\"Автомобиль\",\"Width\":300,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"2CA03DCC-A232-49E7-A3E6-B3BA28899DA1\",\"Position\":1,\"Title\":\"Начало\",\"DisplayTitle\":\"Начало\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"91146658-FF5A-4E72-8E92-772C48E7CF9D\",\"Position\":2,\"Title\":\"Конец\",\"DisplayTitle\":\"Конец\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"c1c1170b-7bd5-46bf-8755-9a5a41708493\",\"Position\":4,\"Title\":\"Филиал передачи\",\"DisplayTitle\":\"Филиал передачи\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"40adccd6-d39b-477d-baf9-964cb489f7e2\",\"Position\":5,\"Title\":\"Филиал возврата\",\"DisplayTitle\":\"Филиал возврата\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"D5722E06-0008-429D-887F-39FE6ACC235D\",\"Position\":6,\"Title\":\"Начислено\",\"DisplayTitle\":\"Начислено\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"084C56FD-1BB8-4A63-A472-FAAB1D93A20C\",\"Position\":7,\"Title\":\"Аренда\",\"DisplayTitle\":\"Аренда\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"833A18B0-4E2E-4824-8DAD-7914EC5EA81F\",\"Position\":8,\"Title\":\"Залог\",\"DisplayTitle\":\"Залог\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"04C3BB56-9FCC-48FF-8757-37866F1BF4FB\",\"Position\":10,\"Title\":\"Статус\",\"DisplayTitle\":\"Статус\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":1,\"IsBasicColumn\":true},{\"Id\":\"792F2D1F-C679-461F-856F-EF635D2DEE69\",\"Position\":11,\"Title\":\"Клиент\",\"DisplayTitle\":\"Клиент\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true}]";

                    listsFactory.Add(list, t);
                }

                if (listsFactory.GetSettingsByList("ClientActivitiesContracts", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "BaseXPContractModule";
                    list.Description = "Активности клиента. Список договоров";
                    list.ListId = "ClientActivitiesContracts";
                    // Five descriptors with Positions 0 through 4, sorted on Начало with
                    // SortedDirection -1. Баланс is the only entry with IsBasicColumn false.
                    list.Data = "[{\"Id\":\"2A848A21-444C-4938-B33F-AA4BAFF55429\",\"Position\":0,\"Title\":\"Автомобиль\",\"DisplayTitle\":\"Автомобиль\",\"Width\":300,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"2CA03DCC-A232-49E7-A3E6-B3BA28899DA1\",\"Position\":1,\"Title\":\"Начало\",\"DisplayTitle\":\"Начало\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"91146658-FF5A-4E72-8E92-772C48E7CF9D\",\"Position\":2,\"Title\":\"Конец\",\"DisplayTitle\":\"Конец\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"04935D95-701F-4DA7-99EF-061FF72613D6\",\"Position\":3,\"Title\":\"Баланс\",\"DisplayTitle\":\"Баланс\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"04C3BB56-9FCC-48FF-8757-37866F1BF4FB\",\"Position\":4,\"Title\":\"Статус\",\"DisplayTitle\":\"Статус\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":1,\"IsBasicColumn\":true}]";

                    // The last insert of the method. Every Add in this method uses the same t.
                    listsFactory.Add(list, t);
                }
            }, transaction);
        }

        /// <summary>
        /// Creates two reserve lists for vehicles, if missing. AutoReserves goes under
        /// BaseXPContractModule and AutoRequestReserves goes under RequestsModule.
        /// </summary>
        public static void InitReservesLists(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var listsFactory = new ModuleListSettingsFactory();

                if (listsFactory.GetSettingsByList("AutoReserves", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "BaseXPContractModule";
                    list.Description = "ТС. Список резервов";
                    list.ListId = "AutoReserves";
                    // Eight descriptors, sorted on Начало with SortedDirection 1. Номер here uses
                    // Id E626DF9E, not the request-list Id 52EB3E26, so it is a separate column
                    // from the Номер in the request lists. Номер and Баланс have IsBasicColumn
                    // false.
                    list.Data = "[{\"Id\":\"E626DF9E-9837-4627-AF77-2C483C341CF8\",\"Position\":0,\"Title\":\"Номер\",\"DisplayTitle\":\"Номер\",\"Width\":100,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"2CA03DCC-A232-49E7-A3E6-B3BA28899DA1\",\"Position\":1,\"Title\":\"Начало\",\"DisplayTitle\":\"Начало\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":1,\"IsBasicColumn\":true},{\"Id\":\"91146658-FF5A-4E72-8E92-772C48E7CF9D\",\"Position\":2,\"Title\":\"Конец\",\"DisplayTitle\":\"Конец\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"D5722E06-0008-429D-887F-39FE6ACC235D\",\"Position\":3,\"Title\":\"Начислено\",\"DisplayTitle\":\"Начислено\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"04935D95-701F-4DA7-99EF-061FF72613D6\",\"Position\":4,\"Title\":\"Баланс\",\"DisplayTitle\":\"Баланс\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"792F2D1F-C679-461F-856F-EF635D2DEE69\",\"Position\":5,\"Title\":\"Клиент\",\"DisplayTitle\":\"Клиент\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"084C56FD-1BB8-4A63-A472-FAAB1D93A20C\",\"Position\":6,\"Title\":\"Аренда\",\"DisplayTitle\":\"Аренда\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"833A18B0-4E2E-4824-8DAD-7914EC5EA81F\",\"Position\":7,\"Title\":\"Залог\",\"DisplayTitle\":\"Залог\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true}]";

                    listsFactory.Add(list, t);
                }

                if (listsFactory.GetSettingsByList("AutoRequestReserves", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "RequestsModule";
                    list.Description = "ТС. Список заявок";
                    list.ListId = "AutoRequestReserves";
                    // Six descriptors that reuse the request-list Ids. Дата создания is sorted
                    // with SortedDirection 1 here, whereas SearchRequests uses -1. Текущий этап
                    // and Сотрудник have IsBasicColumn false.
                    list.Data = "[{\"Id\":\"52EB3E26-5AD1-417D-9E87-B8D8B21C7203\",\"Position\":0,\"Title\":\"Номер\",\"DisplayTitle\":\"Номер\",\"Width\":80,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"04052E81-A8B2-4A76-9C80-36E26603E8C8\",\"Position\":1,\"Title\":\"Дата создания\",\"DisplayTitle\":\"Дата создания\",\"Width\":110,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":1,\"IsBasicColumn\":true},{\"Id\":\"719E4F43-00F2-4497-B8C4-231BCE8F7467\",\"Position\":2,\"Title\":\"Результат обработки\",\"DisplayTitle\":\"Результат обработки\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"D06CF1C0-9FB4-4085-872B-C7898FEE63F6\",\"Position\":3,\"Title\":\"Текущий этап\",\"DisplayTitle\":\"Текущий этап\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"91EF6CB1-DB43-4111-B260-3771B138CF6A\",\"Position\":4,\"Title\":\"Контакт\",\"DisplayTitle\":\"Контакт\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"B6417C3F-D13B-4900-B38F-9BF45F4B9BD4\",\"Position\":5,\"Title\":\"Сотрудник\",\"DisplayTitle\":\"Сотрудник\",\"Width\":150,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false}]";

                    listsFactory.Add(list, t);
                }
            }, transaction);
        }

        /// <summary>
        /// Shared helper for the check-then-create step, writing Data as an empty array. It opens
        /// no transaction of its own; it relies on the caller's factory and t, so callers must run
        /// it inside InTransaction. Arguments go in the order description, ListId, ModuleId.
        /// Because all three are strings, swapping them compiles without error and stores the wrong
        /// values.
        /// </summary>
        private static void InitModuleList(ModuleListSettingsFactory listsFactory, string name, string listId, string moduleId, IDbTransaction t)
        {
            // An existing record is never touched, even if its Data is still empty. Calling the
            // helper again with the same ListId does nothing.
            if (listsFactory.GetSettingsByList(listId, t) == null)
            {
                var list = listsFactory.Create();

                list.ModuleId = moduleId;
                list.Description = name;
                list.ListId = listId;
                // An empty JSON array, so these per-module records start with no column
                // descriptors.
                list.Data = "[]";

                listsFactory.Add(list, t);
            }
        }

        /// <summary>
        /// Ensures one empty list record for each of sixteen modules, all in a single transaction.
        /// ListId cannot be derived from ModuleId: for example, AutoModuleList pairs with
        /// AutosModule and BaseContractModuleList pairs with BaseXPContractModule.
        /// </summary>
        public static void InitModuleLists(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var listsFactory = new ModuleListSettingsFactory();

                // Each call below runs its own existence check. A record that already exists is
                // skipped, and the calls after it still run.
                InitModuleList(listsFactory, "Модуль Автопарк", "AutoModuleList", "AutosModule", t);
                InitModuleList(listsFactory, "Модуль Договоры", "BaseContractModuleList", "BaseXPContractModule", t);
                InitModuleList(listsFactory, "Модуль Акты осмотра", "ActsModuleList", "ActsModule", t);
                InitModuleList(listsFactory, "Модуль Доставки", "DeliveryModuleList", "DeliveryModule", t);
                InitModuleList(listsFactory, "Модуль Задачи", "BusinessTasksModuleList", "BusinessTasksModule", t);
                InitModuleList(listsFactory, "Модуль Клиенты", "ClientsModuleList", "ClientsModule", t);
                InitModuleList(listsFactory, "Модуль Заявки", "RequestsModuleList", "RequestsModule", t);
                InitModuleList(listsFactory, "Модуль Телефония", "TelephonyModuleList", "TelephonyModule", t);
                InitModuleList(listsFactory, "Модуль Штрафы", "VehicleFinesModuleList", "VehicleFinesModule", t);
                InitModuleList(listsFactory, "Модуль Операции", "OperationsModuleList", "OperationsModule", t);
                InitModuleList(listsFactory, "Модуль Кассовая книга", "MoneyMoveModuleList", "MoneyMoveModule", t);
                
                InitModuleList(listsFactory, "Модуль Комплексные проверки", "CommonCheckModuleList", "CommonCheckModule", t);
                InitModuleList(listsFactory, "Модуль Начисления", "AccruedPaysModuleList", "AccruedPaysModule", t);
                InitModuleList(listsFactory, "Модуль СМС-рассылки", "SMSModuleList", "SMSModule", t);
                InitModuleList(listsFactory, "Модуль Кассовые смены", "OperationsExchangesModuleList", "OperationsExchangesModule", t);
                // ModuleId here is the literal TpsEventsModuleId. InitTpsLists uses the same
                // string for its two lists.
                InitModuleList(listsFactory, "Модуль GPS мониторинг", "TpsEventsModuleList", "TpsEventsModuleId", t);
            }, transaction);
        }

        /// <summary>
        /// Creates ClientVehicleFines under VehicleFinesModule and AutoRepairsList under
        /// BaseXPContractModule, if they are missing.
        /// </summary>
        public static void InitSomeNewLists(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var listsFactory = new ModuleListSettingsFactory();

                if (listsFactory.GetSettingsByList("ClientVehicleFines", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "VehicleFinesModule";
                    list.Description = "Клиент. Список штрафов";
                    list.ListId = "ClientVehicleFines";
                    // Five descriptors, sorted on Дата нарушения with SortedDirection -1. All of
                    // them have IsBasicColumn true.
                    list.Data = "[{\"Id\":\"81CCDCA0-2DA7-4773-B245-8DFB448F3D1D\",\"Position\":0,\"Title\":\"Дата нарушения\",\"DisplayTitle\":\"Дата нарушения\",\"Width\":140,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"09EBA201-5843-41A8-B4E4-43CDCACA582D\",\"Position\":1,\"Title\":\"Сумма\",\"DisplayTitle\":\"Сумма\",\"Width\":70,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"3E3A1741-6E44-4494-A4CD-BB98E6C9590E\",\"Position\":2,\"Title\":\"Автомобиль\",\"DisplayTitle\":\"Автомобиль\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"0CEE3203-97FA-48A3-869F-960155D080F9\",\"Position\":3,\"Title\":\"Договор\",\"DisplayTitle\":\"Договор\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"349D7B1D-9426-4295-AD67-B79315F1FD9F\",\"Position\":4,\"Title\":\"Статус начисления\",\"DisplayTitle\":\"Статус начисления\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true}]";

                    listsFactory.Add(list, t);
                }
                
                // InitRepairsLists also creates or rewrites this ListId, giving it RepairsModule
                // and a different layout. If InitRepairsLists has already run, this block is
                // skipped. If this block runs first, InitRepairsLists later replaces the ModuleId
                // and Data set here but keeps this Description.
                if (listsFactory.GetSettingsByList("AutoRepairsList", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "BaseXPContractModule";
                    list.Description = "ТС. Список ремонтов";
                    list.ListId = "AutoRepairsList";
                    // Five descriptors, sorted on Статус with SortedDirection 1. The last entry
                    // reuses the Клиент Id, but its DisplayTitle Подрядчик differs from its Title.
                    // Номер uses the same Id as in AutoReserves.
                    list.Data =
                        "[{\"Id\":\"E626DF9E-9837-4627-AF77-2C483C341CF8\",\"Position\":0,\"Title\":\"Номер\",\"DisplayTitle\":\"Номер\",\"Width\":100,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false},{\"Id\":\"2CA03DCC-A232-49E7-A3E6-B3BA28899DA1\",\"Position\":1,\"Title\":\"Начало\",\"DisplayTitle\":\"Начало\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"91146658-FF5A-4E72-8E92-772C48E7CF9D\",\"Position\":2,\"Title\":\"Конец\",\"DisplayTitle\":\"Конец\",\"Width\":90,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"04C3BB56-9FCC-48FF-8757-37866F1BF4FB\",\"Position\":3,\"Title\":\"Статус\",\"DisplayTitle\":\"Статус\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":1,\"IsBasicColumn\":true},{\"Id\":\"792F2D1F-C679-461F-856F-EF635D2DEE69\",\"Position\":4,\"Title\":\"Клиент\",\"DisplayTitle\":\"Подрядчик\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true}]";
                    

                    listsFactory.Add(list, t);
                }
            }, transaction);
        }

        /// <summary>
        /// Ensures the empty RepairModuleList record for RepairsModule, then makes sure
        /// AutoRepairsList exists with the repairs layout and RepairsModule as its owner. Unlike
        /// the other methods, it rewrites the record's contents when the record already exists. The
        /// ListId RepairModuleList and the ModuleId RepairsModule differ in spelling.
        /// </summary>
        public static void InitRepairsLists(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var listsFactory = new ModuleListSettingsFactory();
                // The helper shares this factory and t, so the module list and the repairs list
                // are written in the same transaction.
                InitModuleList(listsFactory, "Модуль Ремонты", "RepairModuleList", "RepairsModule", t);
                // The lookup result is kept because the else branch edits the existing record
                // instead of skipping it.
                var repairsList = listsFactory.GetSettingsByList("AutoRepairsList", t);
                if (repairsList == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "RepairsModule";
                    list.Description = "ТС. Список ремонтов";
                    list.ListId = "AutoRepairsList";
                    // Ten descriptors with Positions 0 through 9, starting with Статус. This is a
                    // verbatim string in which doubled quotes stand for one quote, so the stored
                    // JSON has the same form as the escaped strings above. The else branch repeats
                    // the same text, so any change to the layout must be made in both places.
                    list.Data =
                        @"[{""Id"":""04C3BB56-9FCC-48FF-8757-37866F1BF4FB"",""Position"":0,""Title"":""Статус"",""DisplayTitle"":""Статус"",""Width"":100,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":1,""IsBasicColumn"":true},{""Id"":""9d84ff3f-b905-44fb-b844-c3205e3a7092"",""Position"":1,""Title"":""Тип ремонта"",""DisplayTitle"":""Тип ремонта"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""a8053623-bba1-4ebf-9ded-f42670ceda78"",""Position"":2,""Title"":""Пробег"",""DisplayTitle"":""Пробег"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""3e15f5f3-fe41-4b09-a8b5-2f390e53710e"",""Position"":3,""Title"":""Работы"",""DisplayTitle"":""Работы"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""8531f37a-27a9-4e98-84a9-dbd8e377fb13"",""Position"":4,""Title"":""Запчасти"",""DisplayTitle"":""Запчасти"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""2CA03DCC-A232-49E7-A3E6-B3BA28899DA1"",""Position"":5,""Title"":""Начало"",""DisplayTitle"":""Начало"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""91146658-FF5A-4E72-8E92-772C48E7CF9D"",""Position"":6,""Title"":""Конец"",""DisplayTitle"":""Конец"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":false,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""fd1e5880-dff1-4ebc-83fd-a54ac2978ab3"",""Position"":7,""Title"":""Стоимость"",""DisplayTitle"":""Стоимость"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":false,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C"",""Position"":8,""Title"":""Филиал"",""DisplayTitle"":""Филиал"",""Width"":100,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":false,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""0633699d-3ee3-4fbd-b166-292fea199f5b"",""Position"":9,""Title"":""Ответственный"",""DisplayTitle"":""Ответственный"",""Width"":100,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":false,""SortedDirection"":0,""IsBasicColumn"":true}]";

                    listsFactory.Add(list, t);
                }
                else
                {
                    // Only ModuleId and Data are overwritten; Description and ListId stay as
                    // stored. With the InitSomeNewLists record, for example, the Description from
                    // that method remains, ModuleId changes from BaseXPContractModule to
                    // RepairsModule, and the five-column Data is replaced by this ten-column one.
                    repairsList.ModuleId = "RepairsModule";
                    repairsList.Data =
                        @"[{""Id"":""04C3BB56-9FCC-48FF-8757-37866F1BF4FB"",""Position"":0,""Title"":""Статус"",""DisplayTitle"":""Статус"",""Width"":100,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":1,""IsBasicColumn"":true},{""Id"":""9d84ff3f-b905-44fb-b844-c3205e3a7092"",""Position"":1,""Title"":""Тип ремонта"",""DisplayTitle"":""Тип ремонта"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""a8053623-bba1-4ebf-9ded-f42670ceda78"",""Position"":2,""Title"":""Пробег"",""DisplayTitle"":""Пробег"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""3e15f5f3-fe41-4b09-a8b5-2f390e53710e"",""Position"":3,""Title"":""Работы"",""DisplayTitle"":""Работы"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""8531f37a-27a9-4e98-84a9-dbd8e377fb13"",""Position"":4,""Title"":""Запчасти"",""DisplayTitle"":""Запчасти"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""2CA03DCC-A232-49E7-A3E6-B3BA28899DA1"",""Position"":5,""Title"":""Начало"",""DisplayTitle"":""Начало"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":true,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""91146658-FF5A-4E72-8E92-772C48E7CF9D"",""Position"":6,""Title"":""Конец"",""DisplayTitle"":""Конец"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":false,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""fd1e5880-dff1-4ebc-83fd-a54ac2978ab3"",""Position"":7,""Title"":""Стоимость"",""DisplayTitle"":""Стоимость"",""Width"":90,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":false,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""4EE6F67A-A64E-4074-9FF1-DF70ADB0A70C"",""Position"":8,""Title"":""Филиал"",""DisplayTitle"":""Филиал"",""Width"":100,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":false,""SortedDirection"":0,""IsBasicColumn"":true},{""Id"":""0633699d-3ee3-4fbd-b166-292fea199f5b"",""Position"":9,""Title"":""Ответственный"",""DisplayTitle"":""Ответственный"",""Width"":100,""IsUsage"":true,""IsColorForAllRow"":false,""IsSorted"":false,""SortedDirection"":0,""IsBasicColumn"":true}]";
                    // Modify is used because the record already exists; calling Add here would
                    // insert a second record for the same ListId. It uses the same t as the
                    // lookup.
                    listsFactory.Modify(repairsList, t);
                }

            }, transaction);
        }

        /// <summary>
        /// Creates two monitoring event lists under ModuleId TpsEventsModuleId, one for vehicles
        /// and one for contracts, if they are missing.
        /// </summary>
        public static void InitTpsLists(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var listsFactory = new ModuleListSettingsFactory();

                if (listsFactory.GetSettingsByList("TpsEventsInAuto", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "TpsEventsModuleId";
                    list.Description = "ТС. События мониторинга";
                    list.ListId = "TpsEventsInAuto";
                    // Five descriptors, sorted on Произошло with SortedDirection -1. All of them
                    // have IsBasicColumn true.
                    list.Data = "[{\"Id\":\"F50759CF-283D-407D-B24D-7868ECD1DA43\",\"Position\":0,\"Title\":\"Произошло\",\"DisplayTitle\":\"Произошло\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"475FDBB9-5BB0-423B-B155-D964F491DFF1\",\"Position\":1,\"Title\":\"Тип события\",\"DisplayTitle\":\"Тип события\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"40B6819C-AA84-47F1-A29F-8C663AA7B777\",\"Position\":2,\"Title\":\"Договор\",\"DisplayTitle\":\"Договор\",\"Width\":150,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"BBFD8149-A8CA-400D-8E9D-D4C1014D2DBA\",\"Position\":3,\"Title\":\"Клиент\",\"DisplayTitle\":\"Клиент\",\"Width\":250,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"0BAB66D4-3E3A-43B7-BEAC-1B8F55160C5C\",\"Position\":4,\"Title\":\"Просмотрел\",\"DisplayTitle\":\"Просмотрел\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true}]";

                    listsFactory.Add(list, t);
                }

                if (listsFactory.GetSettingsByList("TpsEventsInContract", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "TpsEventsModuleId";
                    list.Description = "Договор. События мониторинга";
                    list.ListId = "TpsEventsInContract";
                    // Four descriptors that reuse the Ids for Произошло, Тип события and
                    // Просмотрел from the vehicle list. Here Просмотрел sits at Position 2, and
                    // Просмотрено, the one entry not in the vehicle list, has IsBasicColumn false.
                    list.Data = "[{\"Id\":\"F50759CF-283D-407D-B24D-7868ECD1DA43\",\"Position\":0,\"Title\":\"Произошло\",\"DisplayTitle\":\"Произошло\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"475FDBB9-5BB0-423B-B155-D964F491DFF1\",\"Position\":1,\"Title\":\"Тип события\",\"DisplayTitle\":\"Тип события\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"0BAB66D4-3E3A-43B7-BEAC-1B8F55160C5C\",\"Position\":2,\"Title\":\"Просмотрел\",\"DisplayTitle\":\"Просмотрел\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"D4381A5B-76FF-4290-8E6D-DBC1DF30675B\",\"Position\":3,\"Title\":\"Просмотрено\",\"DisplayTitle\":\"Просмотрено\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":false}]";

                    listsFactory.Add(list, t);
                }
            }, transaction);
        }

        /// <summary>
        /// Ensures the single empty GeoVisorModuleList record. Its ModuleId, GeoVisorModule, is the
        /// one InitGeovisorViolation uses.
        /// </summary>
        public static void InitNewModuleLists(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var listsFactory = new ModuleListSettingsFactory();
                InitModuleList(listsFactory, "Модуль Геовизор", "GeoVisorModuleList", "GeoVisorModule", t);
            }, transaction);
        }

        /// <summary>
        /// Creates ClientGeovisorViolation under GeoVisorModule if it is missing. Its layout has
        /// the same shape as ClientVehicleFines but uses its own column Ids.
        /// </summary>
        public static void InitGeovisorViolation(IDbTransaction transaction = null)
        {
            TransactionHelper.InTransaction(t =>
            {
                var listsFactory = new ModuleListSettingsFactory();

                if (listsFactory.GetSettingsByList("ClientGeovisorViolation", t) == null)
                {
                    var list = listsFactory.Create();

                    list.ModuleId = "GeoVisorModule";
                    list.Description = "Клиент. Список правонарушений от геовизора";
                    list.ListId = "ClientGeovisorViolation";
                    // Five descriptors, sorted on Дата нарушения with SortedDirection -1. The
                    // fifth column is Оплата клиента, where ClientVehicleFines has Статус
                    // начисления.
                    list.Data = "[{\"Id\":\"F54B3311-8B62-4F72-9F82-89B2AB96EC78\",\"Position\":0,\"Title\":\"Дата нарушения\",\"DisplayTitle\":\"Дата нарушения\",\"Width\":140,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":true,\"SortedDirection\":-1,\"IsBasicColumn\":true},{\"Id\":\"3883A840-4B01-401E-8B7C-494E8A50B44B\",\"Position\":1,\"Title\":\"Сумма\",\"DisplayTitle\":\"Сумма\",\"Width\":70,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"9D5E9916-DD7C-42CC-A78D-0A67FB813101\",\"Position\":2,\"Title\":\"Автомобиль\",\"DisplayTitle\":\"Автомобиль\",\"Width\":200,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"FAD92391-8F74-4F20-801F-12DB2006D0E2\",\"Position\":3,\"Title\":\"Договор\",\"DisplayTitle\":\"Договор\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true},{\"Id\":\"490A4C12-8E46-4DA3-A0E6-B9174A81C80A\",\"Position\":4,\"Title\":\"Оплата клиента\",\"DisplayTitle\":\"Оплата клиента\",\"Width\":120,\"IsUsage\":true,\"IsColorForAllRow\":false,\"IsSorted\":false,\"SortedDirection\":0,\"IsBasicColumn\":true}]";

                    listsFactory.Add(list, t);
                }
            }, transaction);
        }
    }
}
