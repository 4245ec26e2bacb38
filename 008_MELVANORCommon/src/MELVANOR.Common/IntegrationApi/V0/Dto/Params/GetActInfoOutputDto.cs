using System;
using System.Collections.Generic;
using A2.Libs;
using XL.Base.Acts;
using XL.Images.Dom;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    /// <summary>
    /// Act details returned through the integration API. Mileage and FuelCount are read differently
    /// for handover and return acts, as their comments say. ID starts at -1 and the three clean
    /// statuses start at AutoCleanStatus.None, so an unset value can be told apart from a real one.
    /// PlannedTime and ClientTime default to DateTime2.MinSystemDate. DamageTypes, RepairTypes and
    /// Damages are single comma-joined strings, so a consumer has to split them itself.
    /// </summary>
    public class GetActInfoOutputDto
    {
        /// <summary>
        /// ID акта.
        /// </summary>
        public long ID { get; set; } = -1L;

        /// <summary>
        /// Тип акта.
        /// </summary>
        public ActTypes ActType { get; set; }

        /// <summary>
        /// Пробег (для акта выдачи текущий, для акта возврата - предыдущего акта).
        /// </summary>
        public long Mileage { get; set; }

        /// <summary>
        /// Количество литров (для акта выдачи текущий, для акта возврата - без учета коэффициента (перед указывается коэффициент использования)).
        /// </summary>
        public long FuelCount { get; set; }

        /// <summary>
        /// Наличие новых повреждений (только для акта возврата).
        /// </summary>
        public bool HasNewDamages { get; set; }

        /// <summary>
        /// Состояние кузова (для акта возврата конечное).
        /// </summary>
        public AutoCleanStatus BodyStatus { get; set; } = AutoCleanStatus.None;

        /// <summary>
        /// Состояние салона (для акта возврата конечное).
        /// </summary>
        public AutoCleanStatus SalonStatus { get; set; } = AutoCleanStatus.None;

        /// <summary>
        /// Состояние багажника (для акта возврата конечное).
        /// </summary>
        public AutoCleanStatus TruncStatus { get; set; } = AutoCleanStatus.None;

        /// <summary>
        /// Состояние акта (запланирован, просрочен, открыт, закрыт).
        /// </summary>
        public ActStates ActState { get; set; }

        /// <summary>
        /// Плановое время акта.
        /// </summary>
        public DateTime PlannedTime { get; set; } = DateTime2.MinSystemDate;

        /// <summary>
        /// Время подписи клиентом (если не указано, то клиент не подписывал).
        /// </summary>
        public DateTime ClientTime { get; set; } = DateTime2.MinSystemDate;

        /// <summary>
        /// ID сотрудника, создавшего акт.
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// ФИО сотрудника, создавшего акт.
        /// </summary>
        public string UserName { get; set; } = "";

        /// <summary>
        /// ID филиала акта.
        /// </summary>
        public long FilialId { get; set; }

        /// <summary>
        /// Название филиала акта.
        /// </summary>
        public string FilialName { get; set; } = "";

        /// <summary>
        /// Состояние подписей по акту.
        /// </summary>
        public ActSignState ActSignState { get; set; }

        /// <summary>
        /// Код схемы по которой строился список кузовных элементов.
        /// </summary>
        public string BodySchemeCode { get; set; } = "";

        /// <summary>
        /// Типы повреждений (перечислены через запятую).
        /// </summary>
        public string DamageTypes { get; set; } = "";

        /// <summary>
        /// Виды ремонта (перечислены через запятую).
        /// </summary>
        public string RepairTypes { get; set; } = "";

        /// <summary>
        /// Список названий повреждений (перечислены через запятую).
        /// </summary>
        public string Damages { get; set; } = "";

        /// <summary>
        /// Фото акта.
        /// </summary>
        public IEnumerable<XImage> Images { get; set; }
    }
}
