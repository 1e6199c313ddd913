namespace SyriVan.Shared.UI;

/// <summary>
/// Helper-Klasse für konsistente Icon-Verwendung im gesamten Projekt.
/// 
/// Verwendung:
/// 1. Icons via IconHelper-Konstanten: IconHelper.Server
/// 2. Icons via Static Properties für XAML: {Static utils:IconHelper.Server}
/// </summary>
public static class IconHelper
{
    // Connection & Network
    public const string Connection = "PlugConnected24";
    /// <summary>
    /// Disconnected and Connection are separate icon names and are not interchangeable.
    /// </summary>
    public const string Disconnected = "PlugDisconnected24";
    public const string Server = "Server24";
    public const string Network = "Wifi124";
    
    // Session & Security
    public const string Session = "Key24";
    public const string SessionActive = "LockClosed24";
    public const string Copy = "Copy24";
    public const string Clipboard = "ClipboardPaste24";
    
    // Video & Streaming
    public const string Video = "Video24";
    public const string Screen = "Desktop24";
    public const string ScreenShare = "ShareScreen24";
    public const string Camera = "Camera24";
    
    // Remote Control
    public const string RemoteControl = "ControlButton24";
    public const string Mouse = "CursorClick24";
    public const string Keyboard = "Keyboard24";
    public const string GameController = "Games24";
    
    // Status Indicators
    public const string Success = "CheckmarkCircle24";
    public const string Error = "ErrorCircle24";
    public const string Warning = "Warning24";
    public const string Info = "Info24";
    
    // Actions
    public const string Start = "Play24";
    public const string Stop = "Stop24";
    public const string Pause = "Pause24";
    public const string Connect = "ArrowSync24";
    /// <summary>
    /// Disconnect and Close share the same icon name, so changing one of these values does not
    /// change the other.
    /// </summary>
    public const string Disconnect = "Dismiss24";
    
    // Log & Messages
    public const string Log = "Document24";
    public const string Note = "NoteEdit24";
    public const string List = "TextBulletListSquare24";
    
    // Settings & Tools
    public const string Settings = "Settings24";
    public const string Menu = "Navigation24";
    public const string Close = "Dismiss24";
    public const string Minimize = "Subtract24";
    public const string Maximize = "Maximize24";
    
    // ====================================================
    // STATIC HELPER METHODS für dynamische Icon-Verwendung
    // ====================================================
    
    /// <summary>
    /// Liefert den Icon-Namen zum Message-Type
    /// </summary>
    public static string GetLogIcon(string messageType)
    {
        // Matching is case-insensitive through ToLower, which uses the current culture. Unknown
        // types map to Note. A null messageType throws NullReferenceException.
        return messageType.ToLower() switch
        {
            "connection" => Connection,
            "session" => Session,
            "video" => Video,
            "control" => RemoteControl,
            "success" => Success,
            "error" => Error,
            "warning" => Warning,
            "info" => Info,
            _ => Note
        };
    }
    
    /// <summary>
    /// Konvertiert semantische Icon-Größen (xs..xxl) zu Pixeln (12-48px)
    /// </summary>
    public static double GetIconSize(string size)
    {
        // Konvertiert semantische Größen zu Pixel
        return size.ToLower() switch
        {
            "xs" => 12,
            "sm" => 16,
            "md" => 20,
            "lg" => 24,
            "xl" => 32,
            "xxl" => 48,
            _ => 20 // Default: md
        };
    }
}
