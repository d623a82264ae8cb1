namespace TalnoVex.Models.Contracts;

/// <summary>
/// Интерфейс представляющий функциональность заполнения свойств сущности, которые отвечают за информацию о ее создании
/// </summary>
public interface IHasAutoLogCreationInfo
{
    /// <summary>
    /// Идентификатор сущности
    /// </summary>
    int Id { get; }

    /// <summary>
    /// Свойство создания
    /// </summary>
    AutoLogCreationInfo? CreationInfo { get; set; }
}
