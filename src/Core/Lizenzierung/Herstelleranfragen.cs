/*
 * The requests that the program sends to the vendor (an order of a licence, a feedback ticket)
 * and their check before sending: the first missing or wrong field gives the message shown.
 */
using System.Net.Mail;

namespace ERechnung.Core.Lizenzierung;

/// <summary>Der Besteller und Rechnungsempfänger einer Lizenz.</summary>
public sealed record Bestellkunde(string Name, string? Ansprechpartner, string Strasse, string Plz, string Ort,
    string Land, string Email, string? Telefon, string? UStIdNr);

/// <summary>Kauf oder Erweiterung einer Lizenz.</summary>
public sealed record Bestellanfrage(string Installationsnummer, string? BisherigeLizenznummer, string Programmversion,
    IReadOnlyList<string> Module, int Arbeitsplaetze, IReadOnlyList<string> Firmen, Bestellkunde Kunde, string? Bemerkung,
    decimal Jahrespreis, bool BedingungenAkzeptiert, string Anwendung);

public enum Ticketart { Fehler, Wunsch, Frage }

/// <summary>Eine Rückmeldung; die Technikangaben sind null, wenn sie nicht mitgesendet werden.</summary>
public sealed record Ticketanfrage(Ticketart Art, string Betreff, string Text, string? Name, string? Email, string? Firma,
    string? Version, string? Installationsnummer, string? Lizenznummer, string? Betriebssystem);

public static class Herstelleranfragen
{
    /// <summary>Null, wenn die Bestellung vollständig ist, sonst die Meldung zum ersten Mangel.</summary>
    public static string? Pruefen(Bestellanfrage b) =>
        new[] { b.Kunde.Name, b.Kunde.Strasse, b.Kunde.Plz, b.Kunde.Ort }.Any(string.IsNullOrWhiteSpace)
            ? "Bitte zuerst Name und Anschrift Ihrer Firma auf der Seite „Firma“ eintragen und speichern."
            : !EmailGueltig(b.Kunde.Email) ? "Bitte eine gültige E-Mail-Adresse für die Rechnung angeben."
            : !b.BedingungenAkzeptiert ? "Bitte die Lizenzbedingungen akzeptieren."
            : null;

    /// <summary>Null, wenn die Rückmeldung vollständig ist, sonst die Meldung zum ersten Mangel.</summary>
    public static string? Pruefen(Ticketanfrage t) =>
        string.IsNullOrWhiteSpace(t.Betreff) ? "Bitte einen Betreff angeben."
        : string.IsNullOrWhiteSpace(t.Text) ? "Bitte Ihr Anliegen beschreiben."
        : !EmailGueltig(t.Email) ? "Bitte eine gültige E-Mail-Adresse angeben, damit wir antworten können."
        : null;

    private static bool EmailGueltig(string? email) =>
        email != null && MailAddress.TryCreate(email, out var adresse) && adresse.Address == email;
}
