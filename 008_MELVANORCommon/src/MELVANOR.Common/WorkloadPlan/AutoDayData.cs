using System;
using System.Collections.Generic;
using System.Drawing;
using XL.Base.BusinessTasks;
using MELVANOR.Common.Auto;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.WorkloadPlan
{
    /// <summary>
    /// Все данные для построения календаря нагрузки по автомобилю
    /// </summary>
    public class AutoDayData
    {
        /// <summary>
        /// Информация по автомобилю
        /// </summary>
        public XPAuto Auto { get; set; }

        /// <summary>
        /// Дата календаря
        /// </summary>
        public DateTime Date { get; set; }

        #region Наполнение

        /// <summary>
        /// Данные заполнения
        /// </summary>
        public List<AutoDayPanelInfo> Panels { get; set; }

        #endregion
    }

    /// <summary>
    /// Информация для построения панели на календаре,
    /// которое отображает заполнение по автомобилю
    /// </summary>
    public class AutoDayPanelInfo
    {
        /// <summary>
        /// Позиция панели
        /// </summary>
        public Point Location { get; set; }

        /// <summary>
        /// Цвет бокового фона панели
        /// </summary>
        public Color BackColor { get; set; }

        /// <summary>
        /// Ширина панели
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Высота панели
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Id договора, который заполняет этот период
        /// </summary>
        public Int64 ContractId { get; set; }

        /// <summary>
        /// Договор
        /// </summary>
        public BaseXPContract Contract { get; set; }

        /// <summary>
        /// Филиал откуда возвращается автомобиль
        /// </summary>
        public String FilialFromPrefix { get; set; }

        /// <summary>
        /// Филиал куда возвращается автомобиль
        /// </summary>
        public String FilialToPrefix { get; set; }

        /// <summary>
        /// Состояние договора
        /// </summary>
        public XPContractStates ContractState { get; set; }

        /// <summary>
        /// Баланс по договору
        /// </summary>
        public Decimal Balance { get; set; }

        /// <summary>
        /// Id Конфликтующих договоров (проявляется при включении данного режима)
        /// </summary>
        public List<Int64> ConflictedContractIds { get; set; } = new List<Int64>();

        /// <summary>
        /// Конфликтующие договоры
        /// </summary>
        public List<BaseXPContract> ConflictedContracts { get; set; }

        /// <summary>
        /// Готовность логистической задачи на дату старта
        /// </summary>
        public Boolean IsOverdueStart { get; set; }

        /// <summary>
        /// готовность логистической задачи на дату финиша
        /// </summary>
        public Boolean IsOverdueFinish { get; set; }

        /// <summary>
        /// Первый ли договор
        /// </summary>
        public Boolean IsFirst { get; set; }

        /// <summary>
        /// Последний ли договор
        /// </summary>
        public Boolean IsLast { get; set; }

        /// <summary>
        /// Тип договора
        /// </summary>
        public XPContractBaseTypes ContractType { get; set; }

        /// <summary>
        /// Текущие задачи
        /// </summary>
        public List<BusinessTaskInfo> Tasks { get; set; } = new List<BusinessTaskInfo>();
    }
}
