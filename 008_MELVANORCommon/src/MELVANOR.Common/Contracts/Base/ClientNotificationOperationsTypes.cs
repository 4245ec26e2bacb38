namespace MELVANOR.Common.Contracts.Base
{
    public enum ClientNotificationOperationsTypes
    {
        /// <summary>
        /// Неизвестная операция 
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Операция выдачи бланка
        /// </summary>
        OpenContract = 1,

        /// <summary>
        /// Операция закрытия бланка
        /// </summary>
        CloseContract = 2,

        /// <summary>
        /// Операция отмены бланка
        /// </summary>
        CancelContract = 3,

        /// <summary>
        /// Операция выдачи ТС
        /// </summary>
        OutAct = 4,

        /// <summary>
        /// Операция приема ТС
        /// </summary>
        InAct = 5,

        /// <summary>
        /// Операция подготовки акта пролангации
        /// </summary>
        Prolongation = 6,

        /// <summary>
        /// Операция подготовки период-акт
        /// </summary>
        PeriodAct = 7

        
    }
}
