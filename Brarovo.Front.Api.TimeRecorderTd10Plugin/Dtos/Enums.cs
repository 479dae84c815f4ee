using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos
{
    /// <summary>
    /// Команды устройства. The member value is the command word sent to the device.
    /// </summary>
    public enum EnumTd10Command
    {
        [EnumMember(Value = "GetConfig")] GetConfig,
        [EnumMember(Value = "GetDate")] GetDate,
        [EnumMember(Value = "SetDate")] SetDate,
        [EnumMember(Value = "Lock")] Lock,
        [EnumMember(Value = "Unlock")] Unlock,
        [EnumMember(Value = "SetEmployee")] SetEmployee,
        [EnumMember(Value = "DeleteEmployee")] DeleteEmployee,
        [EnumMember(Value = "DeleteAllEmployee")] DeleteAllEmployee,
        [EnumMember(Value = "ReadAllEmployee")] ReadAllEmployee,
        [EnumMember(Value = "ReadNextEmployee")] ReadNextEmployee,
        [EnumMember(Value = "GetActualPunches")] GetActualPunches,
        [EnumMember(Value = "GetNextActualPunches")] GetNextActualPunches,
        [EnumMember(Value = "AddPunch")] AddPunch,
        [EnumMember(Value = "DeletePunch")] DeletePunch,
        [EnumMember(Value = "DeleteAllPunches")] DeleteAllPunches
    }

    /// <summary>
    /// Коды ошибок устройства; 0 is success.
    /// </summary>
    public enum EnumErrorCodes
    {
        [EnumMember(Value = "Нет ошибки")] Success = 0,
        [EnumMember(Value = "Неизвестная команда")] UnknownCommand = 1,
        [EnumMember(Value = "Сотрудник не найден")] EmployeeNotFound = 2,
        [EnumMember(Value = "Событие не найдено")] StampNotFound = 3,
        [EnumMember(Value = "Устройство заблокировано")] DeviceLocked = 4
    }

    /// <summary>
    /// More in a listing reply: negative while another page follows.
    /// </summary>
    public enum EnumMoreState
    {
        [EnumMember(Value = "-1")] DataAvailable = -1,
        [EnumMember(Value = "0")] NoMoreData = 0
    }

    /// <summary>
    /// Состояние события: открыт приход, закрыт перерывом или уходом.
    /// </summary>
    public enum EnumStampIndexState
    {
        [EnumMember(Value = "IN")] IN,
        [EnumMember(Value = "INBREAK")] INBREAK,
        [EnumMember(Value = "INOUT")] INOUT
    }

    public enum EnumAdminState
    {
        [EnumMember(Value = "0")] Normal,
        [EnumMember(Value = "1")] Admin
    }

    public enum EnumUserLockedState
    {
        [EnumMember(Value = "Valid")] Valid,
        [EnumMember(Value = "Locked")] Locked
    }

    /// <summary>
    /// Заблокировано ли устройство.
    /// </summary>
    public enum EnumLockedState
    {
        [EnumMember(Value = "No")] Unlocked,
        [EnumMember(Value = "Yes")] Locked
    }

    /// <summary>
    /// Есть ли записи на устройстве.
    /// </summary>
    public enum EnumStampsState
    {
        [EnumMember(Value = "Empty")] Empty,
        [EnumMember(Value = "Available")] Available
    }

    public enum EnumNotifyMessageType
    {
        [EnumMember(Value = "INFO")] INFO,
        [EnumMember(Value = "WARN")] WARN,
        [EnumMember(Value = "ERROR")] ERROR
    }
}
