/*
 * Host settings passed in as delegates, so current values are read each time they are needed.
 * Token, Unattended and Notify have defaults of empty, false and true.
 */
using System.Diagnostics.CodeAnalysis;
using PelroTec.Agent;

namespace PelroTec.Operator;

internal sealed class HostOptions
{
    public required Func<Uri> Server { get; init; }
    public required Func<string> Label { get; init; }
    public required Func<string> DeviceKey { get; init; }
    public Func<string> Token { get; init; } = () => "";
    public Func<bool> Unattended { get; init; } = () => false;
    public Func<bool> Notify { get; init; } = () => true;
    public string Company { get; init; } = "Örnek Yazılım";
}
