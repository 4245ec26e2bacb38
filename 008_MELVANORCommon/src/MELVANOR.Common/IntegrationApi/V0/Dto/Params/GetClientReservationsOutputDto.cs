/*
 * Wraps a client's reservations for JSON output. The setter replaces the private list's contents
 * with a copy of the given sequence, or with nothing if the value is null. Only the public
 * property is serialized.
 */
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
            get { return _reservations; }
            set
            {
                _reservations.Clear();
                _reservations.AddRange(value ?? Enumerable.Empty<Reservation>());
            }
        }

        #region Поля

        [JsonIgnore]
        private readonly List<Reservation> _reservations = new List<Reservation>();

        #endregion
    }
}
