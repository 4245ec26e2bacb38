// Plain stand-in of the absent car-rental server platform: the Aquilon core (items as property bags kept in memory, queries over them).
using System.Collections;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Atis.Aquilon2.Core
{
    public enum SearchSign
    {
        Equal, Equally, Equals, NotEqual, NotEquals, Greater, More, GreaterOrEqual, GreaterThanOrEqual, GreatEqual, HigherEqual, BiggerOrEqual, MoreEqual,
        Less, Lesser, Lower, LessEqual, LessOrEqual, LesserOrEqual, LessThanOrEqual, LowerEqual, LowerOrEqual, Like, Contains, In, InList, NotIn, NotInList, Except, Diapason
    }

    public enum SortModes { ASC, asc = ASC, Ascending = ASC, DESC, Desc = DESC, Descending = DESC }

    public class ItemProperty
    {
        public string StringValue { get => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? ""; set => Value = value; }
        public long PropertyId { get; set; }
        public string Alias { get; set; }
        public object Value { get; set; }
        public bool IsChanged { get; set; }
    }

    // Property bag of an item: by alias and by property id.
    public class PropertyBag : IEnumerable<ItemProperty>
    {
        private readonly Dictionary<string, ItemProperty> _props = new Dictionary<string, ItemProperty>(StringComparer.OrdinalIgnoreCase);
        public ItemProperty this[string alias] { get { if (!_props.TryGetValue(alias, out var p)) _props[alias] = p = new ItemProperty { Alias = alias }; return p; } }
        public ItemProperty this[long id] => this["#" + id];
        public bool ContainsKey(string alias) => _props.ContainsKey(alias);
        public IEnumerator<ItemProperty> GetEnumerator() => _props.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum HolderStatus { New, Completed }

    public class Item
    {
        public string Alias { get; set; } = "";
        public HolderStatus Status { get; set; }
        public Item() { }
        public Item(long tableId) { TableId = tableId; }
        public long ID { get; set; }
        public long TableId { get; set; }
        public long GroupId { get; set; }
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public DateTime CreationDate { get; set; } = DateTime.Now;
        public DateTime LastModification { get; set; } = DateTime.Now;
        public PropertyBag AliasProperties { get; } = new PropertyBag();
        public PropertyBag Properties => AliasProperties;
        public void SetItemProperty(string alias, object value)
        {
            var p = AliasProperties[alias];
            if (!Equals(p.Value, value)) { p.Value = value; p.IsChanged = true; }
        }
        public object GetItemProperty(string alias) => AliasProperties.ContainsKey(alias) ? AliasProperties[alias].Value : null;
        public long GetItemPropertyLong(string alias) => Convert.ToInt64(GetItemProperty(alias) ?? 0L, CultureInfo.InvariantCulture);
        public bool Update(IDbTransaction transaction = null, object log = null) { ItemsStore.Save(this); return true; }
    }

    // The platform database played by memory: items by table.
    public static class ItemsStore
    {
        private static readonly Dictionary<long, Dictionary<long, Item>> Tables = new Dictionary<long, Dictionary<long, Item>>();
        private static long _lastId;
        public static Item Save(Item item)
        {
            lock (Tables)
            {
                if (item.ID <= 0) item.ID = ++_lastId;
                else _lastId = Math.Max(_lastId, item.ID);
                item.LastModification = DateTime.Now;
                if (!Tables.TryGetValue(item.TableId, out var t)) Tables[item.TableId] = t = new Dictionary<long, Item>();
                t[item.ID] = item;
                foreach (var p in item.AliasProperties) p.IsChanged = false;
                return item;
            }
        }
        public static Item Get(long tableId, long id) { lock (Tables) return Tables.TryGetValue(tableId, out var t) && t.TryGetValue(id, out var i) ? i : null; }
        public static bool Delete(Item item) { lock (Tables) return item != null && Tables.TryGetValue(item.TableId, out var t) && t.Remove(item.ID); }
        public static List<Item> All(long tableId) { lock (Tables) return Tables.TryGetValue(tableId, out var t) ? t.Values.ToList() : new List<Item>(); }
    }

    public class User
    {
        public long FilialId { get; set; } = -1;
        public long GetUserFilial() => FilialId;
        public long ID { get; set; }
        public string FIO { get; set; } = "";
        public List<long> RoleIds { get; set; } = new List<long>();
        public static List<long> AviableFilialsIds { get; set; } = new List<long>();
        public static List<long> GetAviableFilialsIds() => AviableFilialsIds.ToList();
        public IEnumerable<long> GetUserRoleIds() => RoleIds;
    }

    public class DbItemField
    {
        public DbItemField(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
        // -1 names the title of the item, other numbers its properties.
        public static explicit operator DbItemField(int propertyId) => propertyId == -1 ? Title_St : new DbItemField("#" + propertyId);
        public static readonly DbItemField ID = new DbItemField("ID"), Id = ID, DbId = new DbItemField("DbId"), Title_St = new DbItemField("Title"),
            CreationDate = new DbItemField("CreationDate"), CreationDateTime = CreationDate, ModificationDate = new DbItemField("LastModification"),
            _ContractID_ = new DbItemField("_ContractID_");
    }

    // A filter over the items of one table: conditions joined by And, groups joined by Or; after Or() each condition is joined by Or, until And().
    public class Query
    {
        private readonly List<List<Func<Item, bool>>> _groups = new List<List<Func<Item, bool>>> { new List<Func<Item, bool>>() };
        private int _top = -1;
        private string _orderBy; private SortModes _sort;
        public Query() { }
        public Query(object language, long tableId) { TableId = tableId; }
        public Query(object language, object tableId) : this(language, Convert.ToInt64(tableId)) { }
        public long TableId { get; set; }
        public IDbTransaction Transaction { get; set; }
        public string AdditionalFilter { get; set; } = "";
        public Query Condition(object field, object value) => Condition(field, SearchSign.Equal, value);
        public Query Condition(object field, SearchSign sign, object value)
        {
            bool not = _negateNext; _negateNext = false;
            if (_orMode && _groups.Last().Count > 0) _groups.Add(new List<Func<Item, bool>>());
            _groups.Last().Add(i => Match(Read(i, field), sign, value) != not);
            return this;
        }
        public Query And() { _orMode = false; return this; }
        public Query And(Query other) { if (other != null) _groups.Last().Add(i => other.Matches(i)); return this; }
        public Query AndNot() { _negateNext = true; return this; }
        private bool _negateNext, _orMode;
        public Query Or() { _orMode = true; if (_groups.Last().Count > 0) _groups.Add(new List<Func<Item, bool>>()); return this; }
        public Query Or(Query other) { Or(); return And(other); }
        public Query OrderBy(object field, SortModes mode = SortModes.asc) { _orderBy = field?.ToString(); _sort = mode; return this; }
        public Query Top(int count) { _top = count; return this; }
        public bool Matches(Item item) => _groups.All(g => g.Count == 0) || _groups.Any(g => g.Count > 0 && g.All(c => c(item)));
        public List<Item> QueryItemList()
        {
            IEnumerable<Item> items = ItemsStore.All(TableId).Where(Matches);
            if (_orderBy != null) items = _sort == SortModes.DESC ? items.OrderByDescending(i => Read(i, _orderBy) as IComparable) : items.OrderBy(i => Read(i, _orderBy) as IComparable);
            if (_top >= 0) items = items.Take(_top);
            return items.ToList();
        }
        public Dictionary<long, Item> QueryItems(int page) => QueryItemList().ToDictionary(i => i.ID);
        // the platform's core, contract and analytics fields, by the name the objects store them under (or the item's own value)
        private static readonly Dictionary<string, string> FieldAliases = new Dictionary<string, string>
        {
            ["ObjectIdField"] = "ID", ["Created"] = "CreationDate", ["Modified"] = "LastModification", ["Filial"] = "FilialId", ["Code"] = "StringNumber", ["ClientName"] = "fullClientFIO",
            ["ContractClientId"] = "ClientId", ["BaseDogovorState"] = "State"
        };
        private static object Read(Item i, object field)
        {
            // a number names a field by id: a contract field or an analytics property, any other id its "#id" value
            if (field is long || field is int)
            {
                var id = Convert.ToInt32(field);
                field = Enum.IsDefined(typeof(XL.Base.Common.Core.ContractFields), id) ? (XL.Base.Common.Core.ContractFields)id
                    : Enum.IsDefined(typeof(XL.Base.Analytics.ItemProperties), id) ? (XL.Base.Analytics.ItemProperties)id : (object)("#" + id);
            }
            var name = field?.ToString() ?? "";
            if (field is XL.Base.Common.Core.CoreFields || field is XL.Base.Common.Core.ContractFields || field is XL.Base.Analytics.ItemProperties) name = FieldAliases.TryGetValue(name, out var alias) ? alias : name;
            if (name == "ID" || name == "DbId") return i.ID;
            if (name == "Title") return i.Title;
            if (name == "CreationDate") return i.CreationDate;
            if (name == "LastModification") return i.LastModification;
            return i.GetItemProperty(name);
        }
        private static bool Match(object actual, SearchSign sign, object expected)
        {
            // an unset bool or number property reads as false / 0, as the objects read it
            if (actual == null && sign != SearchSign.Diapason && (expected is bool || expected is long || expected is int)) actual = 0L;
            int Cmp() { try { return Comparer.DefaultInvariant.Compare(Convert.ChangeType(actual, expected.GetType(), CultureInfo.InvariantCulture), expected); } catch { return string.CompareOrdinal(actual?.ToString(), expected?.ToString()); } }
            bool Eq() => actual == null ? expected == null : expected != null && Cmp() == 0;
            bool InList() => expected is IEnumerable e && !(expected is string) && e.Cast<object>().Any(x => Match(actual, SearchSign.Equal, x));
            switch (sign)
            {
                case SearchSign.NotEqual: case SearchSign.NotEquals: return !Eq();
                case SearchSign.Greater: case SearchSign.More: return actual != null && Cmp() > 0;
                case SearchSign.GreaterOrEqual: case SearchSign.GreaterThanOrEqual: case SearchSign.GreatEqual: case SearchSign.HigherEqual: case SearchSign.BiggerOrEqual: case SearchSign.MoreEqual: return actual != null && Cmp() >= 0;
                case SearchSign.Less: case SearchSign.Lesser: case SearchSign.Lower: return actual != null && Cmp() < 0;
                case SearchSign.LessEqual: case SearchSign.LessOrEqual: case SearchSign.LesserOrEqual: case SearchSign.LessThanOrEqual: case SearchSign.LowerEqual: case SearchSign.LowerOrEqual: return actual != null && Cmp() <= 0;
                case SearchSign.Like: case SearchSign.Contains: if (!(expected is string)) return Eq(); // a pattern is text; a number is matched whole
                    return (actual?.ToString() ?? "").IndexOf((expected?.ToString() ?? "").Trim('%'), StringComparison.OrdinalIgnoreCase) >= 0;
                case SearchSign.In: case SearchSign.InList: return InList();
                case SearchSign.NotIn: case SearchSign.NotInList: case SearchSign.Except: return expected is IEnumerable && !(expected is string) ? !InList() : !Eq();
                case SearchSign.Diapason: return actual == null || Cmp() <= 0; // up to the bound, an unset value counting as none
                default: return Eq();
            }
        }
    }

    public abstract class BaseCoreFilter
    {
        public Dictionary<string, string> CommonFilterData { get; set; } = new Dictionary<string, string>();
        public string FilialsContextMnemonic { get; set; } = "Filials";
        public abstract Query CreateFilter(long userIdForFiltering, string userFilterField, string specialKey, object contextData, Dictionary<string, string> contextMapRules);
    }

    public class CustomPropertyContainer
    {
        public XL.Base.Acts.BaseObjectCustomPropertyAttribute Attribute { get; set; }
    }

    public class DocumentsPack
    {
        public string Title { get; set; } = "";
        public string Alias { get; set; } = "";
        public List<long> DocumentsIds { get; set; } = new List<long>();
    }

    public static class SmsHelper
    {
        public static Func<XL.Base.UserRoles.RoleModuleSettings.CommonPermitionLevels, long, List<long>, string, string, long, Query> ContractsQueryBuilderForSmsEvents { get; set; }
    }
}

namespace Atis.Aquilon2.Core.BaseInfo
{
    public static class ConfigSettings
    {
        public static string ConnectionString { get; set; } = "";
        public static string DefaultLanguage { get; set; } = "ru";
    }
}

namespace A2.Libs
{
    public static class DateTime2
    {
        public static readonly DateTime MinSystemDate = new DateTime(1900, 1, 1);
        public static readonly DateTime MaxSystemDate = new DateTime(2100, 1, 1);
    }
}

namespace BD.Fields
{
    public class Field
    {
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public object Value { get; set; }
        public Type ComplexType { get; set; }
        public object ComplexValue { get; set; }
        public object OldComplexValue { get; set; }
        public string FieldType { get; set; } = "";
        public bool IsChanged { get; set; }
        // The complex value of the field, restored from its JSON value when asked.
        public object GetCompexObject(bool restore)
        {
            if (ComplexValue == null && restore && ComplexType != null && Value is string json && json.Length > 0)
                ComplexValue = Newtonsoft.Json.JsonConvert.DeserializeObject(json, ComplexType);
            return ComplexValue;
        }
    }

    public static class FieldGroupExtensions
    {
        public static IEnumerable<Field> AllFields(this IEnumerable<FieldGroup> groups) => (groups ?? Enumerable.Empty<FieldGroup>()).SelectMany(g => g.Fields);
        public static List<Field> GetFieldsByComplexFieldType(this IEnumerable<FieldGroup> groups, Type type) => groups.AllFields().Where(f => f.ComplexType == type || f.ComplexValue?.GetType() == type).ToList();
    }

    public class FieldGroup
    {
        public string Title { get; set; } = "";
        public bool IsSecurity { get; set; }
        public List<Field> Fields { get; set; } = new List<Field>();
    }

    public enum ObjectWarningState { None, NoWarning = None, Ok = None, Warning, Error }

    // An object stored as JSON in a field of a core item.
    public abstract class JsonObject
    {
        [Newtonsoft.Json.JsonIgnore] public virtual string Json => Newtonsoft.Json.JsonConvert.SerializeObject(this);
        [Newtonsoft.Json.JsonIgnore] public virtual bool IsEmpty => false;
        [Newtonsoft.Json.JsonIgnore] public virtual bool IsValid => true;
        [Newtonsoft.Json.JsonIgnore] public virtual bool IsFullyCompleted => true;
        [Newtonsoft.Json.JsonIgnore] public virtual string ShortValue => "";
        [Newtonsoft.Json.JsonIgnore] public virtual string ClassDescription => GetType().Name;
        [Newtonsoft.Json.JsonIgnore] public virtual ObjectWarningState WarningState => ObjectWarningState.None;
        public virtual FieldGroup GetFieldsValues() => new FieldGroup();
        public virtual void SetFieldsValues(FieldGroup group) { }
        public virtual void Clear() { }
        public virtual void LoadData(IDbTransaction tran) { }
        public virtual bool Remove(System.Data.SqlClient.SqlTransaction tran = null) => true;
    }

}

namespace XL.Base.Common.CoreLink
{
    using Atis.Aquilon2.Core;

    // Base of the platform's stored objects: a core item and its property bag.
    public class CoreValues
    {
        private static readonly Dictionary<string, long> PropertyIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public CoreValues() : this(new Item()) { }
        public CoreValues(Item item) { DBItem = item ?? new Item(); }

        public Item DBItem { get; protected set; }
        protected Item _item { get => DBItem; set => DBItem = value; }
        public long ItemID { get => DBItem.ID; set => DBItem.ID = value; }
        public long ID { get => DBItem.ID; set => DBItem.ID = value; }
        public long Id { get => DBItem.ID; set => DBItem.ID = value; }
        public DateTime CreationDate { get => DBItem.CreationDate; set => DBItem.CreationDate = value; }
        public DateTime LastModification => DBItem.LastModification;

        public ItemProperty GetProperty(string alias) => DBItem.AliasProperties[alias];
        public ItemProperty GetProperty(long propertyId) => DBItem.Properties[propertyId];
        public void SetProperty(string alias, object value) => DBItem.SetItemProperty(alias, value);
        public void SetProperty(long propertyId, object value) => DBItem.SetItemProperty("#" + propertyId, value);
        public string GetStringPropertyValue(string alias) => Convert.ToString(DBItem.GetItemProperty(alias), CultureInfo.InvariantCulture) ?? "";
        public long GetLongPropertyValue(string alias) => To<long>(DBItem.GetItemProperty(alias));
        public long GetLongPropertyValue(long propertyId) => To<long>(DBItem.GetItemProperty("#" + propertyId));
        public bool GetBoolPropertyValue(string alias) => To<bool>(DBItem.GetItemProperty(alias));
        public decimal GetDecimalPropertyValue(string alias) => To<decimal>(DBItem.GetItemProperty(alias));
        public double GetDoublePropertyValue(string alias) => To<double>(DBItem.GetItemProperty(alias));
        public double GetDoublePropertyValue(long propertyId) => To<double>(DBItem.GetItemProperty("#" + propertyId));
        public DateTime GetDateTimePropertyValue(string alias) => DBItem.GetItemProperty(alias) is DateTime d ? d : A2.Libs.DateTime2.MinSystemDate;

        protected T Get<T>([CallerMemberName] string alias = "") => DBItem.GetItemProperty(alias) is T v ? v : To<T>(DBItem.GetItemProperty(alias));
        protected void Set(object value, [CallerMemberName] string alias = "") => DBItem.SetItemProperty(alias, value);

        public static T To<T>(object value)
        {
            if (value is T t) return t;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (value == null || value is string s && s.Length == 0) return type == typeof(DateTime) ? (T)(object)A2.Libs.DateTime2.MinSystemDate : type == typeof(string) ? (T)(object)"" : default;
            if (type.IsEnum) return (T)Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            try { return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture); } catch { return default; }
        }

        public virtual bool Update(IDbTransaction transaction = null, System.Text.StringBuilder operationLog = null) => DBItem.Update(transaction);

        public static long GetPropertyId(long tableId, string alias)
        {
            lock (PropertyIds)
            {
                var key = tableId + ":" + alias;
                if (!PropertyIds.TryGetValue(key, out var id)) PropertyIds[key] = id = PropertyIds.Count + 1;
                return id;
            }
        }
        public static long GetPropertyId(long tableId, Enum field) => GetPropertyId(tableId, field.ToString());
        public static long GetPropertyId(object tableId, string alias) => GetPropertyId(Convert.ToInt64(tableId), alias);
        public static string GetPropertyColumnName(object tableId, string alias) => "property_1_" + GetPropertyId(tableId, alias);
        public static void ParseField(string field, out long columnId, out DbItemField coreField, out string propertyAlias)
        {
            columnId = -1; coreField = null; propertyAlias = field ?? "";
            if (long.TryParse(field, out var id)) { columnId = id; propertyAlias = ""; }
        }
        public static Item AddCoreItem(long tableId, long groupId, IDbTransaction transaction) => ItemsStore.Save(new Item(tableId) { GroupId = groupId });
        public static Item GetCoreItem(object tableId, long id, IDbTransaction transaction) => ItemsStore.Get(Convert.ToInt64(tableId), id);
        public static bool DeleteCoreItem(Item item, IDbTransaction transaction = null) => ItemsStore.Delete(item);
        public static bool ItemExists(long id, long tableId, IDbTransaction transaction) => ItemsStore.Get(tableId, id) != null;
        public static void ExecFixSizeCommand(object tableId, string alias, int size, IDbTransaction transaction) { }
    }

    public class DbItem : Item { }
}

namespace XL.Base.Common.Core
{
    using Atis.Aquilon2.Core;
    using XL.Base.Common.CoreLink;

    // Factory of stored objects of one table: reads and writes the items kept in memory.
    public class DefaultCoreItemsFactory<T> where T : CoreValues
    {
        public DefaultCoreItemsFactory() { }
        public DefaultCoreItemsFactory(long tableId) { TableId = tableId; }
        public virtual long TableId { get; protected set; }
        public string TableName => "Items_" + TableId;
        public virtual T Create(Item item) => (T)Activator.CreateInstance(typeof(T), item);
        // a new object of the table, with the properties the factory gives a new item
        public T Create(IDbTransaction transaction = null) { var item = new Item(TableId); PostAddItem(item, transaction); return Create(item); }
        public virtual Query CreateNewFilter() => new Query(Atis.Aquilon2.Core.BaseInfo.ConfigSettings.DefaultLanguage, TableId);
        public Query CreateNewEmptyFilter() => new Query(Atis.Aquilon2.Core.BaseInfo.ConfigSettings.DefaultLanguage, TableId);
        public Query CreateFilter() => CreateNewFilter();
        public Query NewFilter => CreateNewFilter();
        protected virtual void PostAddItem(Item item, IDbTransaction transaction) { }
        protected virtual void PostAdd(T item, IDbTransaction transaction) { }

        public virtual T GetById(long id, IDbTransaction transaction = null) { var i = ItemsStore.Get(TableId, id); return i == null ? null : Create(i); }
        public IEnumerable<T> GetByIds(IEnumerable<long> ids, IDbTransaction transaction = null) => ids.Distinct().Select(id => GetById(id, transaction)).Where(x => x != null).ToList();
        public virtual IEnumerable<T> GetByFilter(Query filter, IDbTransaction transaction = null) => (filter ?? CreateNewFilter()).QueryItemList().Select(Create).ToList();
        public virtual IEnumerable<T> GetAll(IDbTransaction transaction = null) => GetByFilter(CreateNewFilter(), transaction);
        public long GetCountByFilter(Query filter, IDbTransaction transaction = null) => GetByFilter(filter, transaction).Count();
        public Task<T> GetByIdAsync(long id, IDbTransaction transaction, CancellationToken ct) => Task.FromResult(GetById(id, transaction));
        public Task<IEnumerable<T>> GetByFilterAsync(Query filter, IDbTransaction transaction, CancellationToken ct) => Task.FromResult(GetByFilter(filter, transaction));
        public Task<IEnumerable<T>> GetAllAsync(IDbTransaction transaction, CancellationToken ct) => Task.FromResult(GetAll(transaction));

        public virtual void Modify(T item, IDbTransaction transaction = null) { item.DBItem.TableId = TableId; item.Update(transaction); }
        public void ModifyOrAdd(T item, IDbTransaction transaction = null)
        {
            bool isNew = item.ID <= 0;
            Modify(item, transaction);
            if (isNew) { PostAddItem(item.DBItem, transaction); PostAdd(item, transaction); }
        }
        public T Add(T item, IDbTransaction transaction = null) { ModifyOrAdd(item, transaction); return item; }
        public void Delete(T item, IDbTransaction transaction = null) => CoreValues.DeleteCoreItem(item?.DBItem, transaction);
        public virtual object RestoreCollectionFilter(string moduleId, List<long> aviableUserFilials, long currentUserFilial, List<long> aviableUserCompanies, long currentUserId, List<string> currentUserRoles, Dictionary<string, string> filter, int? pageNumber = null, int? pageSize = null, string sortProperty = null, SortModes orderDirection = SortModes.asc) => CreateNewFilter();
    }
}
