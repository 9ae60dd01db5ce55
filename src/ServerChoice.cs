namespace ElbeZo.Windows;

/// <summary>
/// One entry of the country list. ToString supplies the text the ComboBox shows.
/// </summary>
public sealed class ServerChoice
{
    public string ServerId { get; set; } = string.Empty;
    public bool IsRussianAccess { get; set; }
    public string DisplayName { get; set; } = string.Empty;

    public override string ToString() => DisplayName;
}
