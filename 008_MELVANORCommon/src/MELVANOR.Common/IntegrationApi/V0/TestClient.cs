/*
 * A client for a JSON-RPC style integration API, version "0", that talks to one URL over HTTP
 * POST. Each call wraps a parameter DTO in a CommonRequest with the stored API key and a method
 * name, serializes it to UTF-8 JSON and posts it through one shared WebClient. The reply is
 * deserialized into a CommonResponse. The async getters turn the first reported error into an
 * InteractionApiException and otherwise return one collection from the result, while the
 * synchronous path hands back the whole response unchecked. ValidateRequest checks a raw request
 * string locally against the processors registered in CommonApi.Instance and sends nothing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using XL.Base.Common.Utils.Exceptions;
using XL.Base.Common.Utils.Json;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto;
using XL.Base.WebHelpers.IntegrationApi.JsonRpc.V0.Dto.Params;
using MELVANOR.Common.IntegrationApi.V0.Dto;
using MELVANOR.Common.IntegrationApi.V0.Dto.Params;

namespace MELVANOR.Common.IntegrationApi.V0
{
    public class TestClient : IDisposable
    {
        private string Url { get; }
        private string ApiKey { get; }

        /// <summary>
        /// One WebClient serves every call, and a WebClient runs one request at a time, so calls on
        /// the same instance must not overlap.
        /// </summary>
        private WebClient Wc { get; } = new WebClient();

        public TestClient(string url, string apiKey)
        {
            ApiKey = apiKey;
            // Only the URL is null-checked; a null apiKey is sent as is.
            Url = url ?? throw new ArgumentNullException();
            // Set once here, this JSON content type applies to every upload made through Wc.
            Wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
        }

        public async Task<IEnumerable<ClientDto>> GetClientsAsync(bool? person, string phone, bool isMain, string inn)
        {
            // The person flag maps to a client-type filter: null sends no filter, false sends
            // LegalEntity only, and true sends Individual plus IndividualEntrepreneur.
            var request = new CommonRequest<GetClientsInputDto>
            {
                ApiKey = ApiKey,
                ApiVersion = "0",
                Method = "GetClients",
                Parameters = new GetClientsInputDto
                {
                    ClientTypes = person.HasValue ? person.Value == false ? new List<ClientLegalTypes> { ClientLegalTypes.LegalEntity } : new List<ClientLegalTypes> { ClientLegalTypes.Individual, ClientLegalTypes.IndividualEntrepreneur } : null,
                    PhoneNumber = phone,
                    MainPhoneOnly = isMain,
                    Inn = inn
                }
            };

            var bytes = await Wc.UploadDataTaskAsync(Url, "POST", Encoding.UTF8.GetBytes(request.Serialize()));
            var response = Encoding.UTF8.GetString(bytes).Deserialize<CommonResponse<GetClientsOutputDto>>();
            // Only the first entry in Errors is raised; any further errors are not reported.
            var error = response?.Errors?.FirstOrDefault();
            if (error != null)
            {
                throw new InteractionApiException(error.Code, error.Message, error.Exception);
            }
            return response.Result.Clients;
        }

        public bool ValidateRequest(string requestString)
        {
            var result = false;
            CommonRequest request = null;
            JObject requestObject = null;
            Exception exception;
            // If parsing the envelope or mapping it with the API's serialization settings fails,
            // the method returns false instead of throwing.
            if (ExceptionsEater.TryCallDefault(() =>
            {
                requestObject = JObject.Parse(requestString);
                request = requestObject.ToObject<CommonRequest>(JsonSerializer.Create(CommonApi.Instance.SerializationSettings));
            }, out exception))
            {
                // The processor is looked up by the request's key and method, and its Item1 is the
                // type the Parameters node is converted to.
                var processor = CommonApi.Instance.GetProcessor(request.ApiKey, request.Method);
                object parameters = null;
                Exception paramsException;
                if (!ExceptionsEater.TryCallDefault(() =>
                    {
                        var jparameters = requestObject["Parameters"];
                        // The converted parameters are not kept; the conversion only has to
                        // succeed.
                        parameters = jparameters.ToObject(processor.Item1, JsonSerializer.Create(CommonApi.Instance.SerializationSettings));
                    }, out paramsException))
                {
                    // A well-formed envelope with parameters that do not fit the processor's type
                    // throws rather than returning false.
                    throw new InteractionApiException(ErrorCodes.InvalidApiRequest, paramsException);
                }
                result = true;
            }
            return result;
        }

        public CommonResponse ExecuteRequest(string requestData)
        {
            var bytes = Wc.UploadData(Url, "POST", Encoding.UTF8.GetBytes(requestData));
            // The reply is read as a PayClientCalculationsOutputDto result whatever method the
            // request names, and errors are left in the response for the caller to inspect.
            return Encoding.UTF8.GetString(bytes).Deserialize<CommonResponse<PayClientCalculationsOutputDto>>();
        }

        public CommonResponse ExecuteRequest(CommonRequest request)
        {
            return ExecuteRequest(request.Serialize());
        }

        public CommonResponse PayCalculations(string clientId, long sourceCode, decimal sum, long calculationId)
        {
            // Exactly one calculation id is sent per payment.
            var parameters = new PayClientCalculationsInputDto()
            {
                Calculations = new List<long>{ calculationId },
                ClientIntegrationId = clientId,
                SourceCode = sourceCode,
                Sum = sum
            };
            var request = new CommonRequest<PayClientCalculationsInputDto>()
            {
                ApiKey = ApiKey,
                ApiVersion = "0",
                Method = "PayClientCalculations",
                Parameters = parameters
            };
            return ExecuteRequest(request);
        }

        public async Task<IEnumerable<FineDto>> GetFinesAsync(string id)
        {
            // Same send-check-return sequence as GetClientsAsync, with the client id as the only
            // parameter.
            var request = new CommonRequest<BasicClientInputDto>
            {
                ApiKey = ApiKey,
                ApiVersion = "0",
                Method = "GetClientFines",
                Parameters = new BasicClientInputDto { ClientIntegrationId = id }
            };
            var bytes = await Wc.UploadDataTaskAsync(Url, "POST", Encoding.UTF8.GetBytes(request.Serialize()));
            var response = Encoding.UTF8.GetString(bytes).Deserialize<CommonResponse<GetClientFinesOutputDto>>();
            var error = response?.Errors?.FirstOrDefault();
            if (error != null)
            {
                throw new InteractionApiException(error.Code, error.Message, error.Exception);
            }
            return response.Result.Fines;
        }

        public async Task<IEnumerable<RequestDto>> GetRequestsAsync(string id)
        {
            // Differs from GetFinesAsync only in method name and result type.
            var request = new CommonRequest<BasicClientInputDto>
            {
                ApiKey = ApiKey,
                ApiVersion = "0",
                Method = "GetClientRequests",
                Parameters = new BasicClientInputDto { ClientIntegrationId = id }
            };
            var bytes = await Wc.UploadDataTaskAsync(Url, "POST", Encoding.UTF8.GetBytes(request.Serialize()));
            var response = Encoding.UTF8.GetString(bytes).Deserialize<CommonResponse<GetClientRequestsOutputDto>>();
            var error = response?.Errors?.FirstOrDefault();
            if (error != null)
            {
                throw new InteractionApiException(error.Code, error.Message, error.Exception);
            }
            return response.Result.Requests;
        }

        public void Dispose()
        {
            // Disposing releases the shared WebClient, after which no request method can be used.
            Wc.Dispose();
        }
    }
}
