namespace MELVANOR.Common.Contracts
{
    /// <summary>
    /// Состояния договора
    /// </summary>
    public enum XPContractStates
    {
        /// <summary>
        /// Не определено
        /// </summary>
        None = 0,

        /// <summary>
        /// Окончательное состояние для договоров с ошибкой
        /// </summary>
        ErrorState = 5,

        /// <summary>
        /// Резерв, начальное состояние
        /// </summary>
        Reserve = 10,

        /// <summary>
        /// Подписан
        /// </summary>
        ReadyToClient = 20,

        /// <summary>
        /// Отменен до выдачи
        /// </summary>
        CanceledClient = 23,

        /// <summary>
        /// Выдан
        /// </summary>
        TransferToClient = 25,

        /// <summary>
        /// Принят
        /// </summary>
        InspectionFromClient = 35,
        ReturnedFromClient = 50,
        Closed = 100,

        // Значения, которые используют договоры доставки и расчёт загрузки
        InError = ErrorState,
        Future = 1,
        Reserved = Reserve,
        WaitingDelivery = 12,
        ClientMustCome = 15,
        CanceledByClient = CanceledClient,
        CanceledBack = 24,
        InWork = TransferToClient,
        StartFinish = TransferToClient,
        Delivering = 30,
        OnPassDelivering = 31,
        OuterActSigned = 33,
        DeliveryDone = 40,
        CarReturned = ReturnedFromClient,
        ClientRefuse = 90,
        Closing = InspectionFromClient,

        /// <summary>
        /// Окончательное состояние договора, открыт новый подчиненный                
        /// </summary>
        Terminated = 200
    }
}
