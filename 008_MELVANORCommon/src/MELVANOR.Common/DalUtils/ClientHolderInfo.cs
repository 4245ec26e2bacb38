using XL.Base.Common.BaseObjects;
using XL.Base.Contacts;

namespace MELVANOR.Common.DalUtils
{
  /// <summary>
  /// класс описывает основные поля объекта, по которому можно найти всех клиентов, связанных с ним.
  /// </summary>
  public class ClientHolderInfo
  {
    /// <summary>
    /// Объект, с которым ассоциирован клиент
    /// </summary>
    public BaseObjectTypes Type { get; set; }

    /// <summary>
    /// Id объекта
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Название
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Идентификатор клиента
    /// </summary>
    public long ClientId { get; set; }

    /// <summary>
    /// Название клиента
    /// </summary>
    public string ClientName { get; set; }
    /// <summary>
    /// The client attributes below describe the client given by ClientId, not the holder object.
    /// </summary>
    public string ClientCategory { get; set; }

    public ClientLoyaltyStatusTypes LoyaltyType { get; set; }

    public ClientLegalStatusTypes LegalType { get; set; }

    public string clientCardNumber { get; set; }

    /// <summary>
    /// Stays zero unless a caller assigns a source filial.
    /// </summary>
    public long FromFilialId { get; set; }

    public string FromMethodOfUse { get; set; }
  }
}
