namespace ElbeZo.Windows.Models;

public sealed class VpnServer
{
    public string Id { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string CountryName { get; set; } = string.Empty;
    public string CountryNameRu { get; set; } = string.Empty;

    public string CountryDisplayName(bool isRussian)
    {
        if (isRussian && !string.IsNullOrWhiteSpace(CountryNameRu)) return CountryNameRu;
        return string.IsNullOrWhiteSpace(CountryName) ? CountryCode : CountryName;
    }
}

public sealed class VpnProfile
{
    public string ServerId { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string Flow { get; set; } = string.Empty;
    public string PacketEncoding { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
    public string WsPath { get; set; } = string.Empty;
    public bool TlsEnabled { get; set; }
    public string ServerName { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string ShortId { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
}
