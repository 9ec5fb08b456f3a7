/*
 * View models for customer, article, VAT-rate and own company master data, built on the generic
 * StammdatenViewModel<T> and filling its hooks: a description text per entry, defaults for new
 * entries, choice lists loaded with the data, and a CSV target with export. Customers add an
 * optional automatic customer number, a command to fetch the next number and a dated address
 * change that freezes the previous address. VAT rates show plausibility messages whenever the
 * selection changes or on demand.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Import;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

/// <summary>Ein Auswahlwert (Id oder null) mit Anzeigetext.</summary>
public sealed record Auswahlwert(object? Wert, string Text);

public partial class KundenViewModel : StammdatenViewModel<Kunde>
{
    public ObservableCollection<Auswahlwert> Zahlungsbedingungen { get; } = new();
    public ObservableCollection<Auswahlwert> Formulare { get; } = new();
    public ObservableCollection<Auswahlwert> Bankkonten { get; } = new();

    public KundenViewModel(IDatenzugriff daten) : base(daten) { }
    public override string Titel => "Kunden";
    protected override bool MitBearbeitenmodus => true;
    protected override string Beschreibung(Kunde k) => $"{k.Kundennummer} {k.Anzeigename} {k.Ort} {k.Debitorennummer}";

    protected override async Task ZusatzdatenLadenAsync()
    {
        // Each list is cleared and refilled on every load so entries never double; only active
        // records are offered, after the null default entry.
        Zahlungsbedingungen.Clear();
        Zahlungsbedingungen.Add(new(null, "(Standard)"));
        foreach (var z in (await Daten.ListeAsync<Zahlungsbedingung>()).Where(z => z.Aktiv))
            Zahlungsbedingungen.Add(new(z.Id, z.Bezeichnung));
        Bankkonten.Clear();
        Bankkonten.Add(new(null, "(Standardkonto)"));
        foreach (var b in (await Daten.ListeAsync<Bankkonto>()).Where(b => b.Aktiv))
            Bankkonten.Add(new(b.Id, b.Anzeige));
        Formulare.Clear();
        Formulare.Add(new(null, "(Standardformular)"));
        foreach (var f in (await Daten.ListeAsync<Formularlayout>()).Where(f => f.Aktiv).OrderBy(f => f.Name))
            Formulare.Add(new(f.Id, f.Belegart is { } art ? f.Name + " (" + Anzeige.Text(art) + ")" : f.Name));
    }

    /// <summary>Kundennummer wird beim Anlegen automatisch vorbelegt (einstellbar) und ist jederzeit änderbar.</summary>
    public bool NummerAutomatisch { get => StartKonfig.Laden().KundennummerAutomatisch;
        set { var konfig = StartKonfig.Laden(); konfig.KundennummerAutomatisch = value; konfig.Speichern(); OnPropertyChanged(nameof(NummerAutomatisch)); } }

    /// <summary>
    /// With the setting on, the proposal is derived from the customers currently in Liste;
    /// otherwise a new customer starts with an empty number.
    /// </summary>
    protected override Kunde NeuerEintrag() => new() { Kundennummer = NummerAutomatisch ? new Nummernvorschlag(Liste).Kundennummer() : "" };

    [RelayCommand]
    private async Task NaechsteNummerAsync()
    {
        if (Auswahl is null) return;
        await Meldung.SicherAsync(async () =>
        {
            // Also works for existing customers; the number only changes in memory until saved,
            // and AuswahlNeuAnzeigen refreshes the shown fields.
            Auswahl.Kundennummer = await Daten.NaechsteKundennummerAsync();
            AuswahlNeuAnzeigen();
        });
    }

    /// <summary>Anschrift wechselt mit Datum: die bisherige Anschrift wird bis zum Tag vor dem 
    /// eingegebenen Datum unveränderlich gesichert, die angezeigten Felder werden die ab dem Datum 
    /// geltenden (Speichern/Anlegen legt die neue Fassung an).</summary>
    [ObservableProperty] private DateTime? _aenderungAb = DateTime.Today;

    [RelayCommand]
    private void AnschriftAendern()
    {
        // Needs both a selected customer and a date; Id 0 marks a customer not yet saved, which is
        // refused.
        if (Auswahl is not { } k || AenderungAb is not { } tag) return;
        if (k.Id == 0) { Meldung.Info("Bitte den Kunden zuerst speichern."); return; }
        try { k.AnschriftAendern(DateOnly.FromDateTime(tag)); }
        catch (InvalidOperationException e) { Meldung.Info(e.Message); return; }
        AuswahlNeuAnzeigen();
        // With a change date of 01.03.2025 the message reports the previous address kept up to
        // 28.02.2025.
        Status = $"Bisherige Anschrift bis {tag.AddDays(-1):dd.MM.yyyy} gesichert – jetzt die neuen Angaben eintragen und speichern.";
    }

    protected override Importziel? CsvZiel => Importziel.Kunden;
    /// <summary>
    /// The customer export needs no further data, so its result is wrapped in a completed task.
    /// </summary>
    protected override Task<string> CsvExportAsync(IReadOnlyList<Kunde> eintraege) =>
        Task.FromResult(Stammdatenimport.KundenExport(eintraege));
}

public class ArtikelViewModel : StammdatenViewModel<Artikel>
{
    /// <summary>Steuersätze kommen aus der Datenbank.</summary>
    public ObservableCollection<Auswahlwert> Steuersaetze { get; } = new();

    public ArtikelViewModel(IDatenzugriff daten) : base(daten) { }
    public override string Titel => "Artikel und gemerkte Positionen";
    public IReadOnlyList<KeyValuePair<string, string>> Einheiten => Anzeige.Einheiten;
    protected override string Beschreibung(Artikel a) => $"{a.Artikelnummer} {a.Bezeichnung} {a.Gruppe}";

    protected override async Task ZusatzdatenLadenAsync()
    {
        Steuersaetze.Clear();
        Steuersaetze.Add(new(null, "(Standard)"));
        foreach (var s in (await Daten.ListeAsync<Steuersatz>()).Where(s => s.Aktiv))
            Steuersaetze.Add(new(s.Id, s.Bezeichnung));
    }

    protected override Importziel? CsvZiel => Importziel.Artikel;
    protected override async Task<string> CsvExportAsync(IReadOnlyList<Artikel> eintraege)
    {
        // Loaded unfiltered, so articles referring to inactive rates still get them resolved in
        // the export.
        var saetze = await Daten.ListeAsync<Steuersatz>();
        return Stammdatenimport.ArtikelExport(eintraege, saetze);
    }
}

public partial class SteuersaetzeViewModel : StammdatenViewModel<Steuersatz>
{
    public IReadOnlyList<Steuerkategorie> Kategorien { get; } = Enum.GetValues<Steuerkategorie>();
    /// <summary>Ergebnis der Plausibilitätsprüfung.</summary>
    [ObservableProperty] private string _pruefung = "";

    public SteuersaetzeViewModel(IDatenzugriff daten) : base(daten) { }
    public override string Titel => "Umsatzsteuersätze";
    protected override string Beschreibung(Steuersatz s) => $"{s.Bezeichnung} {s.Prozent}";
    /// <summary>
    /// A new rate starts as "Neuer Steuersatz" with 19 percent.
    /// </summary>
    protected override Steuersatz NeuerEintrag() => new() { Bezeichnung = "Neuer Steuersatz", Prozent = 19m };
    /// <summary>
    /// Every change of selection reruns the check, so the shown result always belongs to the
    /// selected rate.
    /// </summary>
    protected override void AuswahlGeaendert(Steuersatz s) => PruefungAnzeigen(s);
    [RelayCommand] private void Pruefen() => PruefungAnzeigen(Auswahl);

    /// <summary>
    /// One line per message as "severity: text"; with no selection, or when the check finds
    /// nothing, the result is empty.
    /// </summary>
    private void PruefungAnzeigen(Steuersatz? s) =>
        Pruefung = s is null ? ""
            : string.Join("\n", Core.Berechnung.Steuerpruefung.PruefeSteuersatz(s)
                .Select(m => Anzeige.Text(m.Schwere) + ": " + m.Text));
}

/// <summary>Die eigene Firma; die erste gespeicherte ist die, für die Lizenz und Rückmeldung gelten.</summary>
public class FirmenViewModel : StammdatenViewModel<Firma>
{
    public FirmenViewModel(IDatenzugriff daten) : base(daten) { }
    public override string Titel => "Firma";
    protected override string Beschreibung(Firma f) => $"{f.Name} {f.Ort}";
}
