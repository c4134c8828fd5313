namespace WeldeRia.Domain.Users;

/// <summary>One selectable choice in the accounting filters and the audit viewer: a person, or "all".</summary>
public sealed record UserFilterOption(int? UserId, string Label);
