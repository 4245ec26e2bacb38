// Plain stand-in of the absent car-rental server platform: its JSON-RPC web API (registry of procedures called by name) and the field validation it runs.
using System.Data;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XL.Base.Common.Utils.Exceptions;
using XL.Validator.Validation;

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc
{
    public static class ErrorCodes
    {
        public const int SERVER_ERROR = -32000, InvalidApiRequest = -32600, MethodNotFound = -32601, InvalidParams = -32602, IllegalParams = -32603, METHOD_PARAMETR_TYPE_ERROR = -32604, HaveNoRequiredProperty = -32605;
    }

    public class InteractionApiException : Exception
    {
        public InteractionApiException(int code, string message) : base(message) { Code = code; }
        public InteractionApiException(int code, Exception inner) : base(inner?.Message, inner) { Code = code; }
        public InteractionApiException(int code, string message, Exception inner) : base(message, inner) { Code = code; }
        public int Code { get; }
    }

    public class IllegalAccessException : Exception
    {
        public IllegalAccessException(string message) : base(message) { }
    }

    public class VoidRequestParams { }

    public class SimpleOutputDto
    {
        public long LongParamValue { get; set; }
        public long LongParamValue2 { get; set; }
        public long Id { get; set; }
        public bool Result { get; set; }
        public string Message { get; set; } = "";
    }

    public class SimpleIdsInputDto
    {
        public List<long> LongParamIds { get; set; }
        public List<long> Ids { get; set; } = new List<long>();
    }

    public class ObjectRequestParams
    {
        public long ObjectId { get; set; }
    }

    // A procedure of the web API: its version, name, input and output types and the handler method that runs it.
    public class ApiProcedure
    {
        public int Version { get; set; }
        public string Name { get; set; } = "";
        public Type InputType { get; set; }
        public Type OutputType { get; set; }
        public Type HandlerType { get; set; }
        public string MethodName { get; set; } = "";
    }

    // The platform's registry of web API procedures; a request names a procedure and carries its parameters.
    public class CommonApi
    {
        private static readonly Dictionary<(int, string), ApiProcedure> Procedures = new Dictionary<(int, string), ApiProcedure>();
        private static readonly Dictionary<(int, string), List<Tuple<string, string, Type>>> Validators = new Dictionary<(int, string), List<Tuple<string, string, Type>>>();
        private static readonly Dictionary<int, HashSet<string>> VoidValidators = new Dictionary<int, HashSet<string>>();

        public static CommonApi Instance { get; } = new CommonApi();
        public JsonSerializerSettings SerializationSettings { get; } = new JsonSerializerSettings { DateFormatString = "yyyy-MM-ddTHH:mm:ss", NullValueHandling = NullValueHandling.Ignore };

        public static void RegProc<TIn, TOut, THandler>(int version, string name, string methodName)
        {
            lock (Procedures) Procedures[(version, name)] = new ApiProcedure { Version = version, Name = name, InputType = typeof(TIn), OutputType = typeof(TOut), HandlerType = typeof(THandler), MethodName = methodName };
        }
        public static void RegVals(int version, string name, List<Tuple<string, string, Type>> processors) { lock (Validators) Validators[(version, name)] = processors; }
        public static void RegVoidVals(int version, List<string> operations)
        {
            lock (VoidValidators) { if (!VoidValidators.TryGetValue(version, out var s)) VoidValidators[version] = s = new HashSet<string>(); s.UnionWith(operations); }
        }

        public static IReadOnlyList<ApiProcedure> GetProcedures() { lock (Procedures) return Procedures.Values.OrderBy(p => p.Version).ThenBy(p => p.Name).ToList(); }

        public static ApiProcedure FindProcedure(int version, string name) { lock (Procedures) return Procedures.TryGetValue((version, name), out var p) ? p : null; }

        // Input type, output type, handler type and method of a procedure, by name (the newest version).
        public Tuple<Type, Type, Type, string> GetProcessor(string apiKey, string method)
        {
            ApiProcedure p; lock (Procedures) p = Procedures.Values.Where(x => x.Name == method).OrderByDescending(x => x.Version).FirstOrDefault();
            if (p == null) throw new InteractionApiException(ErrorCodes.MethodNotFound, "procedure not found: " + method);
            return Tuple.Create(p.InputType, p.OutputType, p.HandlerType, p.MethodName);
        }

        // Calls a registered procedure: a new handler runs its method with the parameters (an object of the input type or its JSON).
        public static object Call(int version, string name, object parameters)
        {
            var p = FindProcedure(version, name) ?? throw new InteractionApiException(ErrorCodes.MethodNotFound, $"procedure not found: {version}/{name}");
            object input = parameters;
            if (input != null && !p.InputType.IsInstanceOfType(input))
                input = (input is string json ? JToken.Parse(json) : JToken.FromObject(input)).ToObject(p.InputType, JsonSerializer.Create(Instance.SerializationSettings));
            var method = p.HandlerType.GetMethod(p.MethodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                ?? throw new InteractionApiException(ErrorCodes.MethodNotFound, $"handler method not found: {p.HandlerType.Name}.{p.MethodName}");
            var handler = method.IsStatic ? null : Activator.CreateInstance(p.HandlerType);
            try { return method.Invoke(handler, method.GetParameters().Length == 0 ? null : new[] { input }); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }
    }

    public class ModulesApi { }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V500
{
    public class CreateOrUpdateResult
    {
        public long Id { get; set; }
        public bool Success { get; set; } = true;
        public string Message { get; set; } = "";
    }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100
{
    public interface IBaseObjectsApiResponce<T>
    {
        List<T> Items { get; set; }
        long TotalCount { get; set; }
    }

    public class BaseObjectDto : XL.Base.Common.BaseObjects.Contracts.IBaseObject
    {
        public long BaseObjectId { get; set; }
        public string BaseObjectName { get; set; } = "";
        public XL.Base.Common.BaseObjects.BaseObjectTypes BaseObjectType { get; set; }
        public DateTime BaseObjectDate { get; set; }
    }

    public class ExtendBaseObjectDto : BaseObjectDto
    {
        public string StringParamValue { get; set; } = "";
    }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Core
{
    public class GetCoreModuleObjectsDtoRequest
    {
        public string ModuleId { get; set; } = "";
        public Dictionary<string, string> Filter { get; set; } = new Dictionary<string, string>();
        public int? PageNumber { get; set; }
        public int? PageSize { get; set; }
        public string SortProperty { get; set; } = "";
        public Atis.Aquilon2.Core.SortModes SortDirection { get; set; }
        public Atis.Aquilon2.Core.User CurrentUser { get; set; }
        // A filter the server already holds (a repository's query), used as it is.
        [JsonIgnore] public Atis.Aquilon2.Core.Query Query { get; set; }
        public Atis.Aquilon2.Core.Query RestoreQuery<T>(XL.Base.Common.Core.DefaultCoreItemsFactory<T> factory) where T : XL.Base.Common.CoreLink.CoreValues
            => Query ?? factory.RestoreCollectionFilter(ModuleId, null, -1, null, CurrentUser?.ID ?? -1, null, Filter, PageNumber, PageSize, SortProperty, SortDirection) as Atis.Aquilon2.Core.Query ?? factory.CreateNewFilter();
    }
}

namespace XL.Base.WebHelpers.IntegrationApi.JsonRpc.V100.Dto.Params
{
    public class ValidateObjectInputParams
    {
        public Atis.Aquilon2.Core.User CurrentUser { get; set; }
        public long ObjectId { get; set; }
        public string OperationCode { get; set; } = "";
        public Dictionary<string, string> Vals { get; set; } = new Dictionary<string, string>();
    }
}

namespace XL.Base.Validation
{
    // Checks the fields of a form: the processor gives the fields of an operation, the input gives their values.
    public abstract class ValidationProcessor
    {
        public abstract List<FieldValidResult> GetFormFields(string functionName);
        public virtual void ComplexValidation(string functionName, Dictionary<string, FieldValidResult> fields) { }

        public ValidationSummary Validate(string functionName, Dictionary<string, string> values)
        {
            var results = new Dictionary<string, FieldValidResult>();
            foreach (var field in GetFormFields(functionName))
            {
                string input = null;
                values?.TryGetValue(field.FieldCode, out input);
                field.SetValue(input);
                if (string.IsNullOrEmpty(field.Value))
                {
                    if (field.IsRequired) field.SetError("поле не заполнено");
                    else field.State = FieldValidStates.Empty;
                }
                else if (field.Validator != null)
                {
                    var check = field.Validator(field.Value);
                    if (!check.Item1) field.SetError(check.Item2);
                }
                results[field.FieldCode] = field;
            }
            // the complex checks read the fields as present and valid: they run when the field checks passed
            if (results.Values.All(r => r.State != FieldValidStates.Error)) ComplexValidation(functionName, results);
            return new ValidationSummary { Results = results, TotalOk = results.Values.All(r => r.State != FieldValidStates.Error) };
        }
    }
}

namespace XL.Validator.Validation
{
    // Empty: an optional field left empty, neither valid (no value to read) nor an error.
    public enum FieldValidStates { Success, IsValid = Success, Ok = Success, Error, InValid = Error, Invalid = Error, IsNotValid = Error, Empty }
    public enum ValidationValueType { String, Custom, NotEmpty, Int, Long, SlongValue, Id, Double, NumberDecimal, MoneyNotEmpty, NotEmptyAndIntMoreZero, JsonObject }

    // A field of a form with its raw value and the value read as each type it parses to.
    public class FieldValidResult
    {
        public string FieldCode { get; set; } = "";
        public string FieldTitle { get; set; } = "";
        public XL.Base.Modules.DtoFactory.FieldType FieldType { get; set; }
        public ValidationValueType ValidationValueType { get; set; }
        public bool IsRequired { get; set; } = true;
        public bool IsArray { get; set; }
        public Func<object, Tuple<bool, string>> Validator { get; set; }
        public FieldValidStates State { get; set; } = FieldValidStates.Success;
        public bool IsValid => State == FieldValidStates.Success;
        public int ErrorCode { get; set; }
        public string ErrorDesription { get; set; } = "";
        public string Value { get; set; }
        public string StringValue { get; set; }
        public long? LongValue { get; set; }
        public int? IntValue { get; set; }
        public double? DoubleValue { get; set; }
        public decimal? DecimalValue { get; set; }
        public bool? BoolValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public List<long> LstLongValue { get; set; }

        public void SetError(string message) { State = FieldValidStates.Error; ErrorDesription = message ?? ""; }
        public void SetValue(string value)
        {
            var ci = CultureInfo.InvariantCulture;
            Value = StringValue = value;
            LongValue = long.TryParse(value, NumberStyles.Integer, ci, out var l) ? l : (long?)null;
            IntValue = int.TryParse(value, NumberStyles.Integer, ci, out var i) ? i : (int?)null;
            DoubleValue = double.TryParse(value?.Replace(',', '.'), NumberStyles.Float, ci, out var d) ? d : (double?)null;
            DecimalValue = decimal.TryParse(value?.Replace(',', '.'), NumberStyles.Float, ci, out var m) ? m : (decimal?)null;
            BoolValue = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ? true : value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) ? false : (bool?)null;
            DateTimeValue = DateTime.TryParse(value, ci, DateTimeStyles.RoundtripKind, out var t) ? t : (DateTime?)null;
            LstLongValue = value?.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x.Trim(), out var v) ? v : 0).ToList();
        }
        public T DeserializeValue<T>() => string.IsNullOrEmpty(Value) ? default : JsonConvert.DeserializeObject<T>(Value, XL.Base.Config.JsonDateFormatSettings);
    }

    public class ValidationSummary
    {
        public Dictionary<string, FieldValidResult> Results { get; set; } = new Dictionary<string, FieldValidResult>();
        public bool TotalOk { get; set; }
    }
}
