namespace Torrador.FileTransfer.Service.Configuration;

/// <summary>
/// An optional date setting, bound from its "Value"; unset it stands for now.
/// </summary>
public class ConfigDateTime
{
    public DateTime? Value { get; set; }

    public static implicit operator DateTime(ConfigDateTime setting) => setting.Value ?? DateTime.Now;
}
