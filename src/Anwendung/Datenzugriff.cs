/*
 * The data access that the pages use, and its one implementation: JSON files in a data folder,
 * one file per kind of master data and one for the licence of this installation (its number,
 * made once on first use, the licence key and the last online sync).
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;

namespace ERechnung.Anwendung;

/// <summary>Zugriff auf Stammdaten, Firma und Lizenz.</summary>
public interface IDatenzugriff
{
    Benutzer Benutzer { get; }
    /// <summary>Die eigene Firma (die erste gespeicherte, sonst eine leere).</summary>
    Task<Firma> FirmaAsync();
    Task<Lizenzstand> LizenzstandAsync();
    Task<Lizenzstand> LizenzOnlineAbgleichenAsync(bool freigeben = false);
    Task<Lizenzstand> LizenzEinspielenAsync(string schluessel);
    Task<IReadOnlyList<T>> ListeAsync<T>() where T : Stammsatz;
    Task<string> NaechsteKundennummerAsync();
    /// <summary>Speichert den Eintrag; ein neuer (Id 0) bekommt dabei seine Id.</summary>
    Task SpeichernAsync<T>(T eintrag) where T : Stammsatz;
    Task LoeschenAsync<T>(T eintrag) where T : Stammsatz;
}

/// <summary>Die Daten als JSON-Dateien im Datenordner; Benutzer ist der Systembenutzer mit allen Rechten.</summary>
public sealed class LokalerDatenzugriff(string ordner) : IDatenzugriff
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerOptions.Web) { WriteIndented = true };

    /// <summary>Was zur Lizenz dieser Installation gespeichert ist.</summary>
    private sealed record Lizenzdaten(string Installationsnummer, string? Schluessel = null, DateOnly? Abgleich = null,
        Onlinegrund? Sperre = null, string? Hinweis = null);

    public Benutzer Benutzer { get; } = new(Environment.UserName, null, Rolle.Administrator);

    private T? Lesen<T>(string name)
    {
        var datei = Path.Combine(ordner, name + ".json");
        return File.Exists(datei) ? JsonSerializer.Deserialize<T>(File.ReadAllText(datei), Json) : default;
    }

    private void Schreiben<T>(string name, T wert)
    {
        Directory.CreateDirectory(ordner);
        File.WriteAllText(Path.Combine(ordner, name + ".json"), JsonSerializer.Serialize(wert, Json));
    }

    private List<T> Alle<T>() => Lesen<List<T>>(typeof(T).Name) ?? [];

    public Task<IReadOnlyList<T>> ListeAsync<T>() where T : Stammsatz => Task.FromResult<IReadOnlyList<T>>(Alle<T>());

    public Task SpeichernAsync<T>(T eintrag) where T : Stammsatz
    {
        var liste = Alle<T>();
        if (eintrag.Id == 0) eintrag.Id = liste.Select(e => e.Id).DefaultIfEmpty().Max() + 1;
        var i = liste.FindIndex(e => e.Id == eintrag.Id);
        if (i < 0) liste.Add(eintrag); else liste[i] = eintrag;
        Schreiben(typeof(T).Name, liste);
        return Task.CompletedTask;
    }

    public Task LoeschenAsync<T>(T eintrag) where T : Stammsatz
    {
        var liste = Alle<T>();
        liste.RemoveAll(e => e.Id == eintrag.Id);
        Schreiben(typeof(T).Name, liste);
        return Task.CompletedTask;
    }

    public async Task<Firma> FirmaAsync() => (await ListeAsync<Firma>()).FirstOrDefault() ?? new Firma();

    public async Task<string> NaechsteKundennummerAsync() => new Nummernvorschlag(await ListeAsync<Kunde>()).Kundennummer();

    /// <summary>Die Lizenzdaten; beim ersten Aufruf wird die Installationsnummer erzeugt und gespeichert.</summary>
    private Lizenzdaten LizenzdatenLesen()
    {
        if (Lesen<Lizenzdaten>("Lizenz") is { } daten) return daten;
        daten = new Lizenzdaten(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)));
        Schreiben("Lizenz", daten);
        return daten;
    }

    private static DateOnly Heute => DateOnly.FromDateTime(DateTime.Today);

    public async Task<Lizenzstand> LizenzstandAsync()
    {
        var d = LizenzdatenLesen();
        return new Lizenzstand(d.Schluessel is { } k ? Lizenz.AusSchluessel(k) : null, (await FirmaAsync()).Name, Heute,
            d.Installationsnummer, Onlinelizenz.Standard != null, d.Abgleich, d.Sperre, d.Hinweis);
    }

    /// <summary>Prüft und speichert einen Schlüssel; eine neue Lizenz beginnt ihre 7 Tage bis zum nächsten
    /// Online-Abgleich neu.</summary>
    public Task<Lizenzstand> LizenzEinspielenAsync(string schluessel)
    {
        Lizenz.AusSchluessel(schluessel);
        Schreiben("Lizenz", LizenzdatenLesen() with { Schluessel = schluessel.Trim(), Abgleich = Heute, Sperre = null, Hinweis = null });
        return LizenzstandAsync();
    }

    /// <summary>Gleicht die Lizenz mit dem Lizenzserver ab (oder gibt sie hier frei) und speichert den Tag,
    /// eine Ablehnung und den Hinweis des Servers; ein mitgesandter Schlüssel wird wie beim Einspielen geprüft.</summary>
    public async Task<Lizenzstand> LizenzOnlineAbgleichenAsync(bool freigeben = false)
    {
        var dienst = Onlinelizenz.Standard ?? throw new InvalidOperationException("Kein Online-Lizenzdienst eingerichtet.");
        var d = LizenzdatenLesen();
        var lizenz = d.Schluessel is { } k ? Lizenz.AusSchluessel(k) : null;
        var antwort = await dienst.AbgleichenAsync(new(d.Installationsnummer, lizenz?.Lizenznummer, freigeben));
        if (antwort.Schluessel is { } neu) Lizenz.AusSchluessel(neu);
        Schreiben("Lizenz", d with { Schluessel = antwort.Schluessel?.Trim() ?? d.Schluessel, Abgleich = Heute,
            Sperre = antwort.Freigegeben ? null : antwort.Grund, Hinweis = antwort.Hinweis });
        return await LizenzstandAsync();
    }
}
