/*
 * The start configuration, and the contact to the vendor's server over HTTP: feedback, orders and
 * the online licence check, each a POST of JSON to the vendor address.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ERechnung.Core.Lizenzierung;

namespace ERechnung.Anwendung;

/// <summary>Die Startkonfiguration in den Anwendungsdaten des Benutzers (ERechnung/start.json).</summary>
public sealed class StartKonfig
{
    private static string Ordner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ERechnung");

    private static string Datei => Path.Combine(Ordner, "start.json");

    public string Datenordner { get; set; } = Path.Combine(Ordner, "Daten");
    /// <summary>Die Adresse des Herstellerservers.</summary>
    public Uri Hersteller { get; set; } = new("https://anbieter.example/");
    public bool KundennummerAutomatisch { get; set; } = true;

    public static StartKonfig Laden() =>
        File.Exists(Datei) ? JsonSerializer.Deserialize<StartKonfig>(File.ReadAllText(Datei)) ?? new() : new();

    public void Speichern()
    {
        Directory.CreateDirectory(Ordner);
        File.WriteAllText(Datei, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>Die Antwort des Herstellers auf eine Rückmeldung oder Bestellung.</summary>
public sealed record Herstellerantwort(string Meldung);

public sealed class HttpHerstellerkontakt(Uri adresse)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Der Kontakt zur Adresse aus der Startkonfiguration; der Start setzt ihn.</summary>
    public static HttpHerstellerkontakt Standard { get; set; } = new(new StartKonfig().Hersteller);

    public Task<Herstellerantwort> RueckmeldenAsync(Ticketanfrage anfrage) => SendenAsync<Herstellerantwort>("rueckmeldung", anfrage);

    public Task<Herstellerantwort> BestellenAsync(Bestellanfrage anfrage) => SendenAsync<Herstellerantwort>("bestellung", anfrage);

    /// <summary>Sendet die Anfrage als JSON; eine Fehlerantwort wirft mit dem Text des Herstellers.</summary>
    internal async Task<T> SendenAsync<T>(string pfad, object anfrage)
    {
        using var antwort = await Http.PostAsJsonAsync(new Uri(adresse, pfad), anfrage);
        var text = await antwort.Content.ReadAsStringAsync();
        if (!antwort.IsSuccessStatusCode) throw new HttpRequestException(text.Length > 0 ? text : antwort.ReasonPhrase);
        return JsonSerializer.Deserialize<T>(text, JsonSerializerOptions.Web)
               ?? throw new HttpRequestException("Der Hersteller hat leer geantwortet.");
    }
}

public sealed record Onlineanfrage(string Installationsnummer, string? Lizenznummer, bool Freigeben);

/// <summary>Die Antwort des Lizenzservers; Schluessel ist ein neuer Lizenzschlüssel, falls einer vorliegt.</summary>
public sealed record Onlineantwort(bool Freigegeben, Onlinegrund Grund, string? Hinweis, string? Schluessel);

/// <summary>Der Client des Lizenzservers.</summary>
public sealed class Onlinelizenz(HttpHerstellerkontakt kontakt)
{
    /// <summary>Null, bis der Start den Dienst einrichtet.</summary>
    public static Onlinelizenz? Standard { get; set; }

    public Task<Onlineantwort> AbgleichenAsync(Onlineanfrage anfrage) => kontakt.SendenAsync<Onlineantwort>("lizenz/abgleich", anfrage);
}
