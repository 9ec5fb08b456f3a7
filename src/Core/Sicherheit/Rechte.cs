/*
 * The user of the program with a role, and the check of a right against that role. The local user
 * is the system user with full rights.
 */
namespace ERechnung.Core.Sicherheit;

public enum Rolle { Benutzer, Administrator }

public enum Recht { BenutzerVerwalten }

/// <summary>Der angemeldete Benutzer.</summary>
public sealed record Benutzer(string Anzeigename, string? Email, Rolle Rolle);

public static class Rechte
{
    /// <summary>True, wenn die Rolle das Recht hat; Benutzer verwalten darf nur der Administrator.</summary>
    public static bool Darf(Rolle rolle, Recht recht) => rolle == Rolle.Administrator;
}
