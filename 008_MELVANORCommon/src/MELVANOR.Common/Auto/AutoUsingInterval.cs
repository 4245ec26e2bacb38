using System;
using System.Collections.Generic;
using XL.Base.BusinessTasks;
using XL.Base.Dictionaries;
using XL.Base.Dogovors;
using MELVANOR.Common.Contracts;
using MELVANOR.Common.Contracts.Base;

namespace MELVANOR.Common.Auto {
    /// <summary>
    /// Класс описывает интервал времени, в течении которого некоторая одна ситуация продолжалась для авто
    /// </summary>
    public class AutoUsingInterval {
        /// <summary>
        /// Интервал использования авто
        /// </summary>
        public AutoStates IntervalType { get; set; }

        /// <summary>
        /// Начало интервала
        /// </summary>
        public DateTime TimeBegin { get; set; }

        /// <summary>
        /// Окончание интервала
        /// </summary>
        public DateTime TimeEnd { get; set; }

        /// <summary>
        /// Код договора
        /// </summary>
        public Int64 ContractId { get; set; }

        /// <summary>
        /// Номер договора на заезд
        /// </summary>
        public String ContractNumber { get; set; }

        /// <summary>
        /// Филиал ОТ
        /// </summary>
        public Int64 ContractFilialFromId { get; set; }

        /// <summary>
        /// Филиал ОТ вывод на экран
        /// </summary>
        public String ContractFilialFromPrefix { get; set; }

        /// <summary>
        /// Филиал ДО
        /// </summary>
        public Int64 ContractFilialToId { get; set; }

        /// <summary>
        /// Филиал ДО вывод на экран
        /// </summary>
        public String ContractFilialToPrefix { get; set; }

        /// <summary>
        /// Состояние договора
        /// </summary>
        public DogovorState ContractState { get; set; }

        /// <summary>
        /// Состояние договора
        /// </summary>
        public XPContractStates ContractCustomState { get; set; }

        /// <summary>
        /// Работы по авто в этот период
        /// </summary>
        public List<BusinessTaskInfo> TasksInfo { get; set; }

        /// <summary>
        /// Ожидаемое событие клиента
        /// </summary>
        public SimpleEvent ExpectedClientAction { get; set; }

        /// <summary>
        /// Общий взвешенный остаток
        /// </summary>
        public Decimal TotalBalanceSumSt { get; set; }

        /// <summary>
        /// Тип договора
        /// </summary>
        public XPContractBaseTypes ContractType { get; set; }
    } // AutoUsingInterval
} // MELVANOR.Common.Auto
