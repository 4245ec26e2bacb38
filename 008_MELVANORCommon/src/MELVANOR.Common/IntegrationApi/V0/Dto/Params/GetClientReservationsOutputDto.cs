using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MELVANOR.Common.IntegrationApi.V0.Dto.Params
{
    public class GetClientReservationsOutputDto
    {
        [JsonProperty("Reservations")]
        public IEnumerable<Reservation> Reservations
        {
            get { return _reservation; }
            set
            {
                _reservation.Clear();
                _reservation.AddRange(value ?? Enumerable.Empty<Reservation>());
            }
        }

        #region Поля

        [JsonIgnore]
        private readonly List<Reservation> _reservation = new List<Reservation>();

        #endregion
    }
}
