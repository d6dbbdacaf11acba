namespace PelroTec.Operator;

/// <summary>One row in the admission roster.</summary>
internal sealed record ParticipantInfo(string Id, string Role, string Name, string State, bool Online);
