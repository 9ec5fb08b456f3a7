/*
 * Collects a feedback ticket for the vendor (bug report, change wish or question), prefills sender
 * and technical details from stored company and license data, validates it and posts it.
 * LadenAsync must run first: it picks the default ticket kind and caches company, installation
 * number and license number, which SendenAsync reads from fields. SendenAsync builds one
 * Ticketanfrage, lets Herstelleranfragen.Pruefen reject it with a message, and only then sends it
 * over HttpHerstellerkontakt.
 */
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using ERechnung.Core.Lizenzierung;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Rückmeldung an den Hersteller: Fehler melden, Änderungswunsch oder Frage. Die Antwort kommt per
/// E-Mail an die angegebene E-Mail-Adresse. Technikangaben (Version, Betriebssystem, Installationsnummer,
/// Lizenznummer) werden standardmäßig mitgesendet.
/// </summary>

public partial class RueckmeldungViewModel : ObservableObject, ISeite
{
    /// <summary>
    /// The main view model; data access is read through it on every use via the Daten property.
    /// </summary>
    private HauptViewModel _haupt;

    [ObservableProperty] private Ticketartwahl _art;
    [ObservableProperty] private string _betreff;
    [ObservableProperty] private string _text;
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _email;
    [ObservableProperty] private bool _technikMitsenden;
    [ObservableProperty] private string _technikText;
    /// <summary>
    /// Filled only by LadenAsync; until then they stay null and a ticket carries no company,
    /// installation or license number.
    /// </summary>
    private string? _firma, _installationsnummer, _lizenznummer;

    public RueckmeldungViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        // The order matters: the first entry (bug report) becomes the preselected kind in
        // LadenAsync.
        Arten = new[]
        {
            new Ticketartwahl(Ticketart.Fehler, "Fehler melden",
                "Beschreiben Sie bitte: Was haben Sie gemacht? Was ist passiert (Meldungstext)? " +
                "Was hätten Sie erwartet? Bitte keine Passwörter und möglichst keine Kundendaten eintragen."),
            new Ticketartwahl(Ticketart.Wunsch, "Änderungswunsch / Verbesserungsvorschlag",
                "Was fehlt Ihnen im Alltag, oder was sollte einfacher gehen? Wünsche, die vielen helfen, bauen wir gern ein."),
            new Ticketartwahl(Ticketart.Frage, "Frage",
                "Die Hilfe (F1) beantwortet viele Fragen schon. Wenn nicht: Stellen Sie Ihre Frage hier, wir antworten per E-Mail.")
        };
        _betreff = "";
        _text = "";
        _name = "";
        _email = "";
        _technikMitsenden = true;
        _technikText = "";
    }

    private IDatenzugriff Daten => _haupt.Daten;
    public IReadOnlyList<Ticketartwahl> Arten { get; }

    public async Task LadenAsync()
    {
        // Keeps a kind already chosen across reloads; only a first load falls back to the bug
        // report.
        Art ??= Arten[0];
        var firma = await Daten.FirmaAsync();
        var lic = await Daten.LizenzstandAsync();
        (_firma, _installationsnummer, _lizenznummer) = ( firma.Name, lic.Installationsnummer, lic.Lizenz?.Lizenznummer);
        // Name and email are filled only while blank, so a reload never overwrites user input; the
        // email falls back from the user to the company, then to an empty string.
        if (string.IsNullOrWhiteSpace(Name)) Name = Daten.Benutzer.Anzeigename;
        if (string.IsNullOrWhiteSpace(Email)) Email = Daten.Benutzer.Email ?? firma.Email ?? "";
        // Display only: sending uses the separate fields, e.g. "Lizenz keine (Beta)" appears when
        // no license exists.
        TechnikText = $"Version {Version}, {Betriebssystem}, Installation {_installationsnummer ?? "unbekannt"}, Lizenz {_lizenznummer ?? "keine (Beta)"}";
    }

    [RelayCommand]
    private async Task SendenAsync()
    {
        // Blank name, email or company become null through Leer; the four technical values are
        // null unless TechnikMitsenden is set.
        var anfrage = new Ticketanfrage(Art.Art, Betreff.Trim(), Text.Trim(), Leer(Name), Leer(Email), Leer(_firma),
            TechnikMitsenden ? Version : null, TechnikMitsenden ? _installationsnummer : null,
            TechnikMitsenden ? _lizenznummer : null, TechnikMitsenden ? Betriebssystem : null);
        // Pruefen returns an error text or null; with an error nothing is sent.
        var fehler = Herstelleranfragen.Pruefen(anfrage);
        if (fehler is not null) { Meldung.Info(fehler); return; }
        // Subject and text are cleared only after a response arrived, so if the request throws the
        // user's input stays for another try.
        await Meldung.SicherAsync(async () =>
        {
            var antwort = await HttpHerstellerkontakt.Standard.RueckmeldenAsync(anfrage);
            Betreff = "";
            Text = "";
            Meldung.Info(antwort.Meldung);
        });
    }

    /// <summary>
    /// "  " becomes null, " Max " becomes "Max".
    /// </summary>
    private static string? Leer(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Takes the entry assembly's informational version and cuts everything from '+' on, so
    /// "2.1.0+abc" gives "2.1.0"; without entry assembly or attribute it is an empty string.
    /// </summary>
    private static string Version => System.Reflection.Assembly.GetEntryAssembly()?
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "";
    private static string Betriebssystem => RuntimeInformation.OSDescription.Trim();
}
