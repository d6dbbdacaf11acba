using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;

namespace PelroTec.Operator.Servis;

/// <summary>Servisin boru üzerinden bildirdiği durum.</summary>
internal sealed record HostStatus(
    string ConnectId,
    string? Password,
    string Status,
    bool Ready,
    bool InSession,
    bool Paused,
    string? Name,
    string FirmName,
    string GroupName,
    bool Unattended,
    bool Notify,
    IReadOnlyList<string> Operators,
    string? Server,
    string? Flavor,
    string? Version,
    string? Result = null,
    string? Clip = null,
    long ClipSeq = 0);
