/*
 * Drives the license page. LadenAsync reads the license state from the data access and turns it
 * into status, detail, module and online texts. It then updates the main window hint and calls
 * BestellungVorbereiten, which stores the state and the company and prefills the order form.
 * PreisBerechnen runs again whenever workplaces, further companies or module choices change, and
 * compares the new yearly price with the price of the still valid license. BestellenAsync
 * validates the order, asks for confirmation and sends it. Sync, release and key import each call
 * the data access, reload the page and mark the other tabs outdated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Lizenzierung;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Die Lizenz-Seite: Lizenzstand und Module, Online-Abgleich und Freigabe, das Einspielen eines
/// Lizenzschlüssels sowie Bestellung oder Erweiterung einer Lizenz mit Preisberechnung.
/// </summary>
public partial class LizenzViewModel : ObservableObject, ISeite
{
    /// <summary>
    /// The main view model provides the data access, the tab list and the license hint of the main
    /// window.
    /// </summary>
    private readonly HauptViewModel _haupt;

    public LizenzViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        // This is fixed display text only; the amounts in the price overview come from
        // Preisliste.Jahrespreis, not from this string.
        Preislistentext = "Preisliste (Stand 06.12.2026, netto pro Jahr zzgl. 19 % USt.): " +
                          "Basis 40 € · Mahnwesen & Offene Posten 16 € · " +
                          "Abo-Rechnungen 12 € · Komplettpaket 60 € statt " +
                          "68 € · " +
                          "je weiterer Arbeitsplatz 12 € · je weitere Firma ein Drittel " +
                          "des Preises der ersten Firma.";
    }

    /// <summary>
    /// It is read through the main view model on every access, so a data access that is swapped
    /// there is picked up here.
    /// </summary>
    private ERechnung.Anwendung.IDatenzugriff Daten => _haupt.Daten;

    /// <summary>Der Text der Preisliste.</summary>
    public string Preislistentext { get; }

    /// <summary>
    /// Both fields stay null until the first BestellungVorbereiten call at the end of LadenAsync,
    /// and PreisBerechnen and BestellenAsync do nothing before then.
    /// </summary>
    private Lizenzstand? _stand;
    private ERechnung.Core.Model.Firma? _firma;

    /// <summary>Die bestehende Lizenz (nur eine noch gültige).</summary>
    private Lizenz? Bestehend => _stand?.Lizenz is { } l && l.GueltigBis >= _stand.Heute ? l : null;

    /// <summary>
    /// The list holds only modules of type Zusatz, and each one is preselected when the valid
    /// license already includes it.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Bestellmodul> bestellmodule = [];
    /// <summary>
    /// This is the lower bound for the workplace count: the valid license's count, otherwise 1.
    /// </summary>
    [ObservableProperty] private int mindestArbeitsplaetze = 1;
    /// <summary>
    /// This is the raw input, which can be fractional or NaN, so the price and the order always use
    /// the derived Arbeitsplaetze instead.
    /// </summary>
    [ObservableProperty] private double bestellArbeitsplaetze = 1;
    [ObservableProperty] private string weitereFirmen = "";
    [ObservableProperty] private string lizenzierteFirmen = "";
    [ObservableProperty] private string rechnungsanschrift = "";
    [ObservableProperty] private string bestellEmail = "";
    [ObservableProperty] private string ansprechpartner = "";
    [ObservableProperty] private string bemerkung = "";
    [ObservableProperty] private bool bedingungenAkzeptiert;

    [ObservableProperty] private string bestellueberschrift = "Lizenz kaufen";
    [ObservableProperty] private string preisuebersicht = "";

    /// <summary>
    /// Changing the workplaces or the further companies recalculates the price at once, and module
    /// selection does so through the callback handed to each Bestellmodul.
    /// </summary>
    partial void OnBestellArbeitsplaetzeChanged(double value) => PreisBerechnen();
    partial void OnWeitereFirmenChanged(string value) => PreisBerechnen();

    /// <summary>Die aktuell ausgewählten, zusätzlich bestellbaren Module.</summary>
    private List<string> GewaehlteModule() => Bestellmodule.Where(m => m.Gewaehlt).Select(m => m.Kennung).ToList();

    /// <summary>
    /// The input is rounded and never drops below the minimum. With a minimum of 3, input 2.6 gives
    /// 3 and 5.4 gives 5, and NaN counts as 1 before being raised to the minimum. Math.Round rounds
    /// halves to even, so 4.5 gives 4.
    /// </summary>
    private int Arbeitsplaetze => Math.Max(MindestArbeitsplaetze,
        (int)Math.Round(double.IsNaN(BestellArbeitsplaetze) ? 1 : BestellArbeitsplaetze));

    /// <summary>Die Firmenliste: eigene Firma zuerst, dann die bestehende Lizenz, dann die weiteren.</summary>
    private List<string> Firmenliste()
    {
        var liste = new List<string>();
        // The order is: own company first, then the valid license's companies, then one name per
        // line of WeitereFirmen. Trim also removes a trailing carriage return, and empty entries
        // are dropped.
        foreach (var n in new[] { _firma?.Name ?? "" }
            .Concat(Bestehend?.Firmen ?? Array.Empty<string>())
            .Concat(WeitereFirmen.Split('\n'))
            .Select(n => n.Trim()).Where(n => n.Length > 0))
        {
            // The first spelling wins whenever Firmenname.Gleich reports a match. If it matches
            // identical names, own company A, license companies A and B and input lines B and C
            // give A, B, C, so three companies are priced.
            if (!liste.Any(x => Firmenname.Gleich(x, n))) liste.Add(n);
        }
        return liste;
    }

    /// <summary>Bestellung und Lizenz-Angaben mit dem soeben erneuerten Lizenzstand füllen.</summary>
    private void BestellungVorbereiten(Lizenzstand s, ERechnung.Core.Model.Firma firma)
    {
        // These are stored before Bestehend is read, because Bestehend depends on _stand.
        _stand = s;
        _firma = firma;
        var l = Bestehend;

        // The module rows are rebuilt on every load, so an unsent selection is reset to the
        // license's current modules.
        Bestellmodule = Modulkatalog.Alle
            .Where(m => m.Typ == Modultyp.Zusatz)
            .Select(m => new Bestellmodul(m, l?.HatModul(m.Kennung, s.Heute) == true, PreisBerechnen))
            .ToList();

        // Eine bestehende Lizenz nicht unter ihre Arbeitsplatzzahl bestellen.
        MindestArbeitsplaetze = l?.Arbeitsplaetze ?? 1;
        // The order starts at the license's current workplace count.
        BestellArbeitsplaetze = MindestArbeitsplaetze;
        LizenzierteFirmen = l == null ? "" : "Bereits lizenziert: " + l.Firmentext;
        Bestellueberschrift = l == null ? "Lizenz kaufen" : "Lizenz erweitern";
        // Only non-empty parts are joined; with neither postcode nor city, Trim turns the lone
        // space into an empty part, which is then skipped.
        Rechnungsanschrift = string.Join(", ",
            new[] { firma.Name, firma.Strasse, (firma.Plz + " " + firma.Ort).Trim() }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        // Email and contact person are prefilled only while empty, so user input survives a
        // reload, and the company's value takes precedence over the user's.
        if (string.IsNullOrWhiteSpace(BestellEmail))
            BestellEmail = firma.Email ?? Daten.Benutzer.Email ?? "";
        if (string.IsNullOrWhiteSpace(Ansprechpartner))
            Ansprechpartner = firma.Geschaeftsfuehrer ?? Daten.Benutzer.Anzeigename;
        // This call is needed because assigning an unchanged BestellArbeitsplaetze raises no
        // change notification, and the overview would otherwise keep its old text.
        PreisBerechnen();
    }

    /// <summary>Preisübersicht: als Kauf oder als anteilige Erweiterung.</summary>
    private void PreisBerechnen()
    {
        // This guards against the change callbacks that fire while fields are set before the first
        // load.
        if (_stand == null) return;
        // The company count comes from Firmenliste, so a named own company always counts once.
        var neu = Preisliste.Jahrespreis(GewaehlteModule(), Arbeitsplaetze, Firmenliste().Count);
        var neuText = $"{neu:N2} € netto ({Preisliste.Brutto(neu):N2} € brutto) im Jahr";
        if (Bestehend is { } l)
        {
            // The existing price is based on at least one company, even when the license's company
            // list is empty or null.
            var bisher = Preisliste.Jahrespreis(l.Zusatzmodule, l.Arbeitsplaetze, Math.Max(1, l.Firmen?.Count ?? 1));
            // With the license's own modules and workplaces preselected, the new price usually
            // equals the old one, and the text asks for a choice. Only a higher price shows the
            // difference: for example, 60 new against 40 old gives 20 net more per year.
            Preisuebersicht = neu <= bisher
                ? $"Ihre Lizenz kostet {bisher:N2} € netto im Jahr. Bitte wählen Sie oben, was dazukommen soll."
                : $"Neu: {neuText}, bisher {bisher:N2} € netto. Den Mehrbetrag von {neu - bisher:N2} € netto im Jahr " +
                  $"berechnen wir anteilig bis zum Laufzeitende am {l.GueltigBis:dd.MM.yyyy}; danach verlängert sich " +
                  $"alles gemeinsam.";
        }
        else
        {
            // If the trial end is missing or already past, the term starts on activation;
            // otherwise it starts on the day after the trial end.
            var beginn = _stand.Probeende == null || _stand.Probeende.Value < _stand.Heute
                ? "beginnt mit der Freischaltung"
                : $"beginnt nach der Beta am {_stand.Probeende.Value.AddDays(1):dd.MM.yyyy}";
            Preisuebersicht = $"Jahrespreis: {neuText}. Laufzeit 12 Monate, {beginn}; sie verlängert sich jeweils um " +
                              $"12 Monate (Kündigung 3 Monate zum Laufzeitende).";
        }
    }

    [RelayCommand]
    private async Task BestellenAsync()
    {
        // The command needs a completed load; without a state and a company it silently does
        // nothing.
        if (_stand == null || _firma == null) return;
        var l = Bestehend;
        var module = GewaehlteModule();
        var firmen = Firmenliste();

        // Eine Erweiterung muss etwas bringen: ein neues Modul, mehr Arbeitsplätze oder eine
        // weitere Firma.
        var jahrespreis = Preisliste.Jahrespreis(module, Arbeitsplaetze, firmen.Count);
        // This is the same comparison as in PreisBerechnen: an extension that does not raise the
        // yearly price is refused before anything is sent.
        if (l != null && jahrespreis <= Preisliste.Jahrespreis(l.Zusatzmodule, l.Arbeitsplaetze,
                Math.Max(1, l.Firmen?.Count ?? 1)))
        {
            Meldung.Info("Bitte wählen Sie ein Modul, mehr Arbeitsplätze oder eine weitere Firma.");
            return;
        }
        // The installation number comes from the license state, and when it is missing or empty
        // the order stops with a hint to run the online sync.
        var installationsnummer = _stand.Installationsnummer;
        if (string.IsNullOrEmpty(installationsnummer))
        {
            Meldung.Info("Die Installationsnummer ist noch nicht bekannt. Bitte einmal " +
                         "„Jetzt online abgleichen“ wählen.");
            return;
        }

        // Optional text fields pass through Leer, so blank input is sent as null, while the email
        // is only trimmed.
        var bestellung = new Bestellanfrage(
            Installationsnummer: installationsnummer,
            BisherigeLizenznummer: l?.Lizenznummer,
            Programmversion: Programmversion,
            Module: module,
            Arbeitsplaetze: Arbeitsplaetze,
            Firmen: firmen,
            Kunde: new Bestellkunde(_firma.Name, Leer(Ansprechpartner), _firma.Strasse, _firma.Plz, _firma.Ort,
                _firma.Land, BestellEmail.Trim(), Leer(_firma.Telefon), Leer(_firma.UStIdNr)),
            Bemerkung: Leer(Bemerkung),
            Jahrespreis: jahrespreis,
            BedingungenAkzeptiert: BedingungenAkzeptiert,
            Anwendung: "solvaren-kontor");

        // Die Bestellung vor dem Absenden prüfen.
        if (Herstelleranfragen.Pruefen(bestellung) is { } fehler)
        {
            // Pruefen returns a message for an invalid request; the message is shown and nothing
            // is sent.
            Meldung.Info(fehler);
            return;
        }

        // The confirmation text is built from module names, workplaces, companies and the current
        // price overview, so the user confirms exactly what PreisBerechnen last showed.
        var modultext = string.Concat(module.Select(m => " + " + Modulkatalog.Name(m)));
        var rueckfrage = $"Zahlungspflichtig bestellen?\n\nBasis{modultext}\n{Arbeitsplaetze} Arbeitsplatz/-plätze\n" +
                         $"Firmen: {string.Join(", ", firmen)}\n\n{Preisuebersicht}\n\n" +
                         $"Rechnung an: {Rechnungsanschrift}, {BestellEmail.Trim()}";
        // Declining the question ends the command without sending a request.
        if (!Meldung.Frage(rueckfrage)) return;

        // The send runs inside Meldung.SicherAsync. After success, only the remark, the acceptance
        // and the further companies are cleared, while modules, workplaces, email and contact
        // person stay as entered.
        await Meldung.SicherAsync(async () =>
        {
            var antwort = await ERechnung.Anwendung.HttpHerstellerkontakt.Standard.BestellenAsync(bestellung);
            // Bestellung eingegangen – nur jetzt wird das Formular zurückgesetzt
            // (bei Fehler bleibt alles stehen, zum erneuten Absenden).
            Bemerkung = "";
            BedingungenAkzeptiert = false;
            WeitereFirmen = "";
            Meldung.Info(antwort.Meldung + "\n\nNach der Freischaltung können Sie auch selbst " +
                                           "„Jetzt online abgleichen“ wählen.");
        });
    }

    /// <summary>Eine Adresse im Browser öffnen.</summary>
    [RelayCommand]
    private static void SeiteOeffnen(string adresse) => Process.Start(new ProcessStartInfo(adresse)
        { UseShellExecute = true });
    /// <summary>
    /// Blank or whitespace-only input becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? Leer(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Die Programmversion, unter der bestellt wird (Info-Version ohne Build-Kurzhash) –
    /// beim Anbieter dokumentiert, wer was mit welchem Stand erworben hat.</summary>
    private static string Programmversion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttributes(
            typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "";

    [ObservableProperty] private string zustand = "";
    [ObservableProperty] private string details = "";
    [ObservableProperty] private string schluessel = "";
    [ObservableProperty] private IReadOnlyList<Modulzeile> module = [];
    [ObservableProperty] private string online = "";
    [ObservableProperty] private string installationsnummer = "";
    [ObservableProperty] private bool onlineAktiv;
    [ObservableProperty] private bool freigebenMoeglich;

    /// <summary>Lizenz verwalten (Freigabe/Abgleich) – nur mit dem entsprechenden Recht.</summary>
    public bool DarfVerwalten => ERechnung.Core.Sicherheit.Rechte.Darf(
        Daten.Benutzer.Rolle, ERechnung.Core.Sicherheit.Recht.BenutzerVerwalten);

    public async Task LadenAsync()
    {
        var s = await Daten.LizenzstandAsync();
        // Any state not listed, which includes the trial, falls to the default case and shows the
        // trial end date.
        Zustand = s.Zustand switch
        {
            Lizenzzustand.Lizenziert => "Lizenziert",
            Lizenzzustand.Test => "Testphase",
            Lizenzzustand.Abgelaufen => "Abgelaufen",
            Lizenzzustand.Fremd => "Lizenz gilt für eine andere Firma",
            Lizenzzustand.OnlineGesperrt =>
                s.Onlinegrund == Onlinegrund.AnDerenGeraetAktiviert
                    ? "Auf einem anderen Rechner aktiviert"
                    : "Lizenz online nicht freigegeben",
            _ => $"Beta bis {s.Probeende:dd.MM.yyyy}"
        };
        // The reminder is appended whenever the days until expiry are known and at most 30; for
        // example, 12 gives a reminder naming 12 days, and a negative value also qualifies.
        Details = s.Text + (s.TageBisAblauf is int t && t <= 30
            ? $"\nNoch {t} Tag(e) – bitte rechtzeitig verlängern." : "");
        // These are the keys of the license's Zusatzmodule, or an empty list when there is no
        // license.
        var lizenziert = s.Lizenz?.Zusatzmodule.ToList() ?? [];
        // The base row always comes first and is marked available when the state is usable. Next
        // come catalog add-ons plus licensed catalog modules of another type, using the license's
        // own module text where it contains that key. Last come licensed keys the catalog does not
        // know, always shown as unavailable.
        Module = [
            new("Basis", "E-Rechnung (XRechnung/ZUGFeRD), Angebote, Aufträge, Lieferscheine, Gutschriften, " +
                "Abschlags- und Schlussrechnungen, Formular-Designer (freie Gestaltung, mehrere Formulare), " +
                "DATEV-/Simba-Export, E-Mail-Versand", s.Nutzbar),
            .. Modulkatalog.Alle.Where(m => m.Typ == Modultyp.Zusatz || lizenziert.Contains(m.Kennung))
                .Select(m => new Modulzeile(
                    s.Lizenz is { } l && l.Module.Contains(m.Kennung) ? l.Modultext(m.Kennung) : m.Name,
                    m.Inhalt, s.Hat(m.Kennung))),
            // Ausdrücklich freigegebene, in dieser Programmversion noch nicht enthaltene Module.
            .. lizenziert.Where(k => Modulkatalog.Finden(k) == null)
                .Select(k => new Modulzeile(Modulkatalog.Name(k),
                    "für Sie entwickeltes Zusatzmodul (in dieser Programmversion noch nicht enthalten – bitte aktualisieren)",
                    false))
        ];
        Installationsnummer = s.Installationsnummer ?? "";
        // Online functions count as active when an online license service is configured or the
        // data access is not the local one.
        OnlineAktiv = ERechnung.Anwendung.Onlinelizenz.Standard != null || Daten is not ERechnung.Anwendung.LokalerDatenzugriff;
        // Releasing needs the management right, active online functions and a state that is either
        // licensed or online-blocked.
        FreigebenMoeglich = DarfVerwalten && OnlineAktiv
            && s.Zustand is Lizenzzustand.Lizenziert or Lizenzzustand.OnlineGesperrt;
        // A hint from the state takes precedence; otherwise the text depends on the state, and
        // zero days since the last sync is reported as today.
        Online = s.Onlinehinweis
            ?? (s.Zustand switch
            {
                Lizenzzustand.OnlineGesperrt => s.Text,
                Lizenzzustand.Lizenziert when s.TageOhneAbgleich is { } tage =>
                    tage == 0 ? "Online geprüft: heute." : $"Zuletzt online geprüft vor {tage} Tag(en) – ohne Abgleich " +
                      "höchstens 7 Tage.",
                _ => "Online-Abgleich beim Start, höchstens einmal täglich."
            });

        // Den Lizenzhinweis im Hauptfenster aktualisieren.
        _haupt.LizenzhinweisSetzen(s);

        // Bestellung vorbereiten.
        // The company is loaded after the state and the order form is prepared from both, so every
        // reload, including after sync, release or import, resets the module choice and the
        // workplaces.
        var firma = await Daten.FirmaAsync();
        BestellungVorbereiten(s, firma);
    }

    /// <summary>
    /// Der Online-Abgleich von Hand (neben dem automatischen am Start): neue Lizenz, geänderte
    /// Module, Laufzeitende.
    /// </summary>
    [RelayCommand]
    private async Task AbgleichenAsync()
    {
        // When SicherAsync returns true, every tab whose content is not this page is marked
        // outdated; this page is excluded because LadenAsync has just refreshed it.
        if (await Meldung.SicherAsync(async () =>
        {
            // The page is reloaded before the message, so the state shown already matches the
            // synchronised license.
            var stand = await Daten.LizenzOnlineAbgleichenAsync();
            await LadenAsync();
            Meldung.Info(stand.Onlinehinweis ?? (stand.Zustand == Lizenzzustand.OnlineGesperrt
                ? stand.Text : "Online-Abgleich erfolgreich.\n" + stand.Text));
        })) _haupt.Tabliste.BereicheVeraltet(t => t.Inhalt is not LizenzViewModel);
    }

    /// <summary>
    /// Die Lizenz auf diesem Rechner freigeben, damit sie auf einem anderen Rechner aktiviert werden kann.
    /// </summary>
    [RelayCommand]
    private async Task FreigebenAsync()
    {
        // Confirmation comes first, and declining leaves the license untouched.
        if (!Meldung.Frage("Lizenz auf diesem Rechner freigeben?\n\nDanach sind hier keine neuen Belege mehr " +
                "möglich (das Archiv bleibt lesbar). Auf dem neuen Rechner wird die Lizenz beim ersten Start " +
                "aktiviert. Zum Zurückwechseln hier später „Jetzt online abgleichen“ wählen.\n\n" +
                "Bitte das Programm auf diesem Rechner danach schließen.")) return;
        if (await Meldung.SicherAsync(async () =>
        {
            // This is the same sync call as in AbgleichenAsync, but with freigeben set to true.
            var stand = await Daten.LizenzOnlineAbgleichenAsync(freigeben: true);
            await LadenAsync();
            Meldung.Info(stand.Onlinehinweis ?? "Die Lizenz ist auf diesem Rechner freigegeben.");
        })) _haupt.Tabliste.BereicheVeraltet(t => t.Inhalt is not LizenzViewModel);
    }

    /// <summary>Das Kundencenter des Anbieters öffnen.</summary>
    [RelayCommand]
    private static void KundencenterOeffnen() => Process.Start(new ProcessStartInfo(
        "https://anbieter.example/kundencenter") { UseShellExecute = true });

    [RelayCommand]
    private async Task EinspielenAsync()
    {
        // Blank input stops before any data access call.
        if (string.IsNullOrWhiteSpace(Schluessel))
        {
            Meldung.Info("Bitte den Lizenzschlüssel einfügen oder die Lizenzdatei wählen.");
            return;
        }
        if (await Meldung.SicherAsync(async () =>
        {
            // The key is trimmed before import and cleared only after LizenzEinspielenAsync
            // returns, so a rejected key stays in the box.
            var stand = await Daten.LizenzEinspielenAsync(Schluessel.Trim());
            Schluessel = "";
            await LadenAsync();
            Meldung.Info("Lizenz eingespielt:\n" + stand.Text);
        })) _haupt.Tabliste.BereicheVeraltet(t => t.Inhalt is not LizenzViewModel);
    }

    [RelayCommand]
    private void DateiWaehlen()
    {
        // Loading a file only fills the key box; the import itself still runs through
        // EinspielenAsync.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Lizenzdatei wählen",
            Filter = "Lizenzdatei (*.reelizenz;*.txt)|*.reelizenz;*.txt|Alle Dateien (*.*)|*.*"
        };
        // Cancelling the dialog leaves the key unchanged; otherwise the whole file is read and
        // trimmed.
        if (dlg.ShowDialog() is true)
            Schluessel = System.IO.File.ReadAllText(dlg.FileName).Trim();
    }
}
