namespace ElbeZo.Windows.Models;

public sealed class HomeMessage
{
    public bool Enabled { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}
