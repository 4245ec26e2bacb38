namespace MELVANOR.Common.IntegrationApi.V100.Dto;

public class SaveActOutputDto
{
    /// <summary>
    /// для приема/выдачи если проходит без ошибок, то могут быть предупреждения (например, просится оплата).
    /// Сообщение передается в формате JSON сериализованного массива строк.
    /// </summary>
    public string[] WarningMessages { get; set; }
}
