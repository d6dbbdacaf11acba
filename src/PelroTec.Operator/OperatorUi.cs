/*
 * Immutable records that carry support requests, address book groups and users for the operator
 * screens. RequestItem derives its state flags from the Status string, and OperatorCount also
 * counts toward Active.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PelroTec.Agent;

namespace PelroTec.Operator;

/// <summary>Operatörün eline düşen talep.</summary>
internal sealed record RequestItem(
    string Id, string No, string ConnectId, string FullName, string Subject,
    IReadOnlyList<KeyValuePair<string, string>> Fields, string Group, DateTimeOffset CreatedAt,
    string Status, bool CustomerOnline, string AssignedTo, int OperatorCount)
{
    public bool Waiting => Status == "waiting";
    public bool Closed => Status == "closed";
    /// <summary>
    /// A request with status "assigned" but no operators is not Waiting, not Closed and not Active.
    /// </summary>
    public bool Active => Status == "assigned" && OperatorCount > 0;
}

internal sealed record BookGroup(Guid Id, string Name);

internal sealed record UserItem(Guid Id, string FullName, string Title, string Email, bool HasPhoto, bool Online, bool IsMe, string? ConnectId = null);
