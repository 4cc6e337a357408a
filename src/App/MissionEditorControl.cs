using Microsoft.Web.WebView2.WinForms;

namespace BravoMex;

public class MissionEditorControl : UserControl
{
    public event Action? BackRequested;
    private readonly SupabaseSession? _session;
    private readonly MissionRecord? _mission;
    private List<GeoPoint> _surveyPolygon = new();
    private GeoPoint? _takeoffPoint;
    private readonly Label _statusLabel = new();
    private readonly WebView2 _webView = new();

    public MissionEditorControl(SupabaseSession? session, MissionRecord? mission)
    {
        _session = session;
        _mission = mission;
    }
}
