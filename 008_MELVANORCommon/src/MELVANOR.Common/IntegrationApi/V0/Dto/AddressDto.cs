namespace MELVANOR.Common.IntegrationApi.V0.Dto
{
    /// <summary>
    /// ДТО адреса
    /// </summary>
    public class AddressDto
    {
        /// <summary>
        /// Строковое представление адреса
        /// </summary>
        public string DisplayAddress { get; set; } = "";
        /// <summary>
        /// Начальная долгота
        /// </summary>
        public string Lon { get; set; } = "";
        /// <summary>
        /// Начальная широта
        /// </summary>
        public string Lat { get; set; } = "";
    }
}
