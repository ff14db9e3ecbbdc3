namespace FWordClient.Alert;

/// <summary>一条要弹出的卡片(小广播):标题、正文、附注(广播记录页双击时显示)。</summary>
internal class AlertRequest
{
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public string Note { get; set; } = "";
}
