/*
 * The master-data pages over the local data access, then the rules they rest on: the number
 * proposal, the VAT-rate check and the dated address change.
 */
using ERechnung.Anwendung;
using ERechnung.App.ViewModels;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Tests;

public class StammdatenTests : Umgebung
{
    /// <summary>
    /// The new entry has Id 0 and so is editable at once; saving stores it and reloads the list.
    /// </summary>
    private static async Task Anlegen(KundenViewModel seite, string name, string ort)
    {
        seite.NeuCommand.Execute(null);
        (seite.Auswahl!.Anzeigename, seite.Auswahl.Ort) = (name, ort);
        await seite.SpeichernCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Kunden_mit_Nummernvorschlag_anlegen_suchen_und_weiterzaehlen()
    {
        var seite = await Geladen<KundenViewModel>();
        await Anlegen(seite, "Anna Alt", "Bonn");
        await Anlegen(seite, "Bert Berg", "Köln");
        // After the reload the selection is a stored entry with a nonzero Id, so edit mode is off,
        // and on this page that makes the fields read-only.
        Assert.False(seite.Bearbeitbar);
        // The search ignores case, so köln finds the customer in Köln; the customer's search text
        // includes the city.
        seite.Suchtext = "köln";
        Assert.Equal("10002", Assert.Single(seite.Treffer).Kundennummer);
        // The next number changes only the selected customer in memory; a fresh data access over
        // the same folder still shows the stored numbers.
        await seite.NaechsteNummerCommand.ExecuteAsync(null);
        Assert.Equal("10003", seite.Auswahl!.Kundennummer);
        Assert.Equal(["10001 Anna Alt", "10002 Bert Berg"],
            (await new LokalerDatenzugriff(Ordner).ListeAsync<Kunde>()).Select(k => k.Kundennummer + " " + k.Anzeigename));

        // Switching the automatic number off leaves a new customer's number empty, and the setting
        // is written to the start config under the test folder.
        seite.NummerAutomatisch = false;
        seite.NeuCommand.Execute(null);
        Assert.Equal(("", false), (seite.Auswahl!.Kundennummer, StartKonfig.Laden().KundennummerAutomatisch));
    }

    [Fact]
    public async Task Anschriftwechsel_sichert_die_bisherige_Anschrift()
    {
        var seite = await Geladen<KundenViewModel>();
        seite.NeuCommand.Execute(null);
        seite.Auswahl!.Strasse = "Altweg 1";
        seite.AnschriftAendernCommand.Execute(null);
        // The change needs a saved customer; for a new one only a message is shown.
        Assert.Equal(["Bitte den Kunden zuerst speichern."], Meldungen);

        await seite.SpeichernCommand.ExecuteAsync(null);
        seite.AenderungAb = new DateTime(2026, 3, 1);
        seite.AnschriftAendernCommand.Execute(null);
        var alt = Assert.Single(seite.Auswahl.FruehereAnschriften);
        // A change from 1 March 2026 closes the old address on the day before, 28 February 2026.
        Assert.Equal(("Altweg 1", new DateOnly(2026, 2, 28)), (alt.Strasse, alt.Bis));
        Assert.StartsWith("Bisherige Anschrift bis 28.02.2026 gesichert", seite.Status);
    }

    [Fact]
    public async Task Csv_Export_und_Import_ergeben_dieselben_Kunden()
    {
        var seite = await Geladen<KundenViewModel>();
        // Quotes, a semicolon and a line break inside fields must survive the CSV round trip.
        await Anlegen(seite, "Anna \"die Alte\"; Alt", "Bonn\nNord");
        await Anlegen(seite, "Bert Berg", "Köln");
        var datei = Path.Combine(Ordner, "kunden.csv");
        await seite.CsvSchreibenAsync(datei);
        // A second page over an empty subfolder imports the file; CsvLesenAsync reloads its list
        // itself, so no tab has to be selected.
        var neu = new KundenViewModel(new LokalerDatenzugriff(Path.Combine(Ordner, "neu")));
        await neu.CsvLesenAsync(datei);
        Assert.Equal(seite.Liste.Select(k => (k.Kundennummer, k.Anzeigename, k.Ort, k.Land)),
            neu.Liste.Select(k => (k.Kundennummer, k.Anzeigename, k.Ort, k.Land)));
    }

    [Fact]
    public async Task Artikel_bieten_nur_aktive_Steuersaetze_und_der_Export_nennt_den_Satz()
    {
        await Daten.SpeichernAsync(new Steuersatz { Bezeichnung = "19 %", Prozent = 19 });
        await Daten.SpeichernAsync(new Steuersatz { Bezeichnung = "16 %", Prozent = 16, Aktiv = false });
        await Daten.SpeichernAsync(new Artikel { Artikelnummer = "A1", Bezeichnung = "Beratung", Preis = 90.5m, SteuersatzId = 1 });
        var seite = await Geladen<ArtikelViewModel>();
        // The inactive 16 % rate is not offered; the list starts with a (Standard) choice.
        Assert.Equal(["(Standard)", "19 %"], seite.Steuersaetze.Select(s => s.Text));
        var datei = Path.Combine(Ordner, "artikel.csv");
        await seite.CsvSchreibenAsync(datei);
        // Fields are separated by semicolons, the price has a decimal comma, the unit defaults to
        // H87 and the rate is written by its name.
        Assert.EndsWith("A1;Beratung;;H87;90,5;19 %\r\n", File.ReadAllText(datei));
        await seite.CsvLesenAsync(datei);
        // Import adds a copy instead of updating A1; Liste[1] is that copy, its rate name resolved
        // back to Id 1 through the rate list passed to the import.
        Assert.Equal((90.5m, 1), (seite.Liste[1].Preis, seite.Liste[1].SteuersatzId));
    }

    [Fact]
    public async Task Steuersatz_wird_bei_Auswahl_und_auf_Wunsch_geprueft()
    {
        await Daten.SpeichernAsync(new Steuersatz { Bezeichnung = "Normal", Prozent = 0 });
        var seite = await Geladen<SteuersaetzeViewModel>();
        // The check already runs when loading selects the rate; a standard rate of 0 % is an
        // error.
        Assert.StartsWith("Fehler: Ein Standardsatz von 0 % ist unzulässig", seite.Pruefung);
        seite.Auswahl!.Prozent = 19;
        seite.PruefenCommand.Execute(null);
        Assert.Equal("", seite.Pruefung);
    }

    [Fact]
    public async Task Gespeicherte_Firma_fuellt_die_Bestellung_der_Lizenzseite()
    {
        // Saving the company marks the other tabs outdated, so selecting the licence tab again
        // reloads the same page instance held in lizenz.
        var lizenz = await Geladen<LizenzViewModel>();
        var firma = await Geladen<FirmenViewModel>();
        firma.NeuCommand.Execute(null);
        (firma.Auswahl!.Name, firma.Auswahl.Plz, firma.Auswahl.Ort, firma.Auswahl.Email) = ("Muster GmbH", "12345", "Musterstadt", "a@b.de");
        await firma.SpeichernCommand.ExecuteAsync(null);
        await Geladen<LizenzViewModel>();
        Assert.Equal(("Muster GmbH, 12345 Musterstadt", "a@b.de"), (lizenz.Rechnungsanschrift, lizenz.BestellEmail));
    }

    [Fact]
    public void Regeln_Nummernvorschlag_Steuerpruefung_Anschriftwechsel()
    {
        // The proposal counts on from K-0100 to K-0101, keeping prefix and digit width; Bar,
        // without digits, does not disturb it, and an empty list starts at 10001.
        Assert.Equal("K-0101", new Nummernvorschlag([new() { Kundennummer = "K-0099" }, new() { Kundennummer = "K-0100" },
            new() { Kundennummer = "Bar" }]).Kundennummer());
        Assert.Equal("10001", new Nummernvorschlag([]).Kundennummer());

        string Pruefe(decimal prozent, Steuerkategorie kategorie) => string.Join("|", Steuerpruefung
            .PruefeSteuersatz(new Steuersatz { Prozent = prozent, Kategorie = kategorie }).Select(m => m.Schwere));
        // A positive rate in the exempt category is an error; 120 % in the standard category gives
        // an error and a hint, 7 % nothing.
        Assert.Equal("Fehler", Pruefe(19, Steuerkategorie.Befreit));
        Assert.Equal("Hinweis", Pruefe(16, Steuerkategorie.Standard));
        Assert.Equal("Fehler|Hinweis", Pruefe(120, Steuerkategorie.Standard));
        Assert.Equal("", Pruefe(7, Steuerkategorie.Standard));

        var kunde = new Kunde();
        kunde.AnschriftAendern(new DateOnly(2026, 3, 1));
        // A second change on the same date throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => kunde.AnschriftAendern(new DateOnly(2026, 3, 1)));
    }
}
