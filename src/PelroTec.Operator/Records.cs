using System.Net;

namespace PelroTec.Operator;

/// <summary>Paket türü: müşteri bilgisayarı (Host) ya da operatör (tam paket).</summary>
internal enum Flavor { Host, Operator }

/// <summary>Görüntüleyici oturumunun durumu.</summary>
internal enum ViewerState { WaitingApproval, Connecting, Connected, Recovering, TimedOut, Ended }

/// <summary>Karşı tarafın bir ekranı.</summary>
internal sealed record RemoteMonitor(int Index, string Name, int Width, int Height, bool Primary);

/// <summary>Bağlan çağrısının sonucu: oturum daveti ve talebin kime atandığı.</summary>
internal sealed record ConnectResult(string Invite, bool BecameOwner, string? AssignedTo);

/// <summary>Defterde kayıtlı bir bilgisayar.</summary>
internal sealed record ComputerItem(Guid Id, Guid? GroupId, string ConnectId, string Alias, string Description,
    bool HasPassword, bool Online, string? UpdatedBy);

/// <summary>Bir sohbet satırı; Mine: bu taraftan yazıldı.</summary>
internal sealed record ChatMessage(string Id, string Name, bool Customer, string Text, DateTimeOffset At, bool Mine);

/// <summary>Sunucunun hata kodu (ProblemDetails title) ve varsa kullanıcıya gösterilecek açıklaması.</summary>
internal sealed class PocApiException(string code, HttpStatusCode status = 0) : Exception(code)
{
    public string Code { get; } = code;
    public HttpStatusCode Status { get; } = status;
    public string? Detail { get; init; }
}

/// <summary>Bu bilgisayarın bağlantı durumu: süreç içindeki HostService ya da borudan okunan ajan.</summary>
internal interface IHostInfo
{
    event Action? Changed;
    string? ConnectId { get; }
    string? Password { get; }
    bool Ready { get; }
    bool InSession { get; }
    bool Paused { get; }
    string StatusText { get; }
    IReadOnlyList<string> Operators { get; }
    Task RotatePasswordAsync();
    Task DisconnectAsync();
}

/// <summary>Oturum panelinden ana pencereyi öne getirme.</summary>
internal static class SessionHost
{
    public static Action? ShowMain { get; set; }
}
