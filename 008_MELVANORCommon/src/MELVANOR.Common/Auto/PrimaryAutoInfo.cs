namespace MELVANOR.Common.Auto
{
    public class PrimaryAutoInfo
    {
        /// <summary>
        /// Тип используемой жидкости
        /// </summary>
        public string OilTypeCode { get; set; } = "";
        /// <summary>
        /// Объём топливного бака литров
        /// </summary>
        public long FuelTankVolume { get; set; }
        /// <summary>
        /// Тип используемого топлива FuelType
        /// </summary>
        public string FuelTypeCode { get; set; } = "";
        /// <summary>
        /// Расход топлива литров на 100км
        /// </summary>
        public int FuelConsumption { get; set; }
        /// <summary>
        /// Число пассажирских мест
        /// </summary>
        public int PassengerCount { get; set; }
        /// <summary>
        /// Состояния системы охлаждения (антифриз)
        /// </summary>
        public string AntifreezeTypeCode { get; set; } = "";
        /// <summary>
        /// Максимальная скорость
        /// </summary>
        public int MaxSpeed { get; set; }
        /// <summary>
        /// Разгон до 100км/ч
        /// </summary>
        public double Acceleration { get; set; }
        /// <summary>
        /// Тип кузова (BodyScheme)
        /// </summary>
        public string BodySchemeCode { get; set; } = "";
        /// <summary>
        /// Электромобиль
        /// </summary>
        public bool IsElectric
        {
            get
            {
                return FuelTypeCode == "energy";
            }
        }

    }
}
