/*
 * Base of the master-data pages. It loads the entries of one kind with their choice lists, filters
 * them by a search text over each entry's description, and offers new, save and delete, an edit
 * mode where the page asks for one, and CSV export and import where the page names a CSV target.
 */
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Import;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

public abstract partial class StammdatenViewModel<T> : ObservableObject, ISeite where T : Stammsatz, new()
{
    protected StammdatenViewModel(IDatenzugriff daten) => Daten = daten;

    protected IDatenzugriff Daten { get; }

    public abstract string Titel { get; }

    /// <summary>True, wenn die Felder erst nach „Bearbeiten“ änderbar sind.</summary>
    protected virtual bool MitBearbeitenmodus => false;

    /// <summary>Der Text, in dem die Suche einen Eintrag findet.</summary>
    protected abstract string Beschreibung(T eintrag);

    /// <summary>Lädt die Auswahllisten der Seite nach der Liste.</summary>
    protected virtual Task ZusatzdatenLadenAsync() => Task.CompletedTask;

    protected virtual T NeuerEintrag() => new();

    /// <summary>Wird bei jeder neuen Auswahl eines Eintrags gerufen.</summary>
    protected virtual void AuswahlGeaendert(T eintrag) { }

    /// <summary>Das Ziel für CSV-Export und -Import; null: die Seite hat keinen.</summary>
    protected virtual Importziel? CsvZiel => null;

    protected virtual Task<string> CsvExportAsync(IReadOnlyList<T> eintraege) => Task.FromResult("");

    /// <summary>Nach jedem Speichern, Löschen und Import.</summary>
    public event Action? Geaendert;

    /// <summary>Alle Einträge, auch die von der Suche ausgeblendeten.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Treffer))] private IReadOnlyList<T> _liste = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Treffer))] private string _suchtext = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Bearbeitbar))] private T? _auswahl;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Bearbeitbar))] private bool _imBearbeiten;
    [ObservableProperty] private string _status = "";

    /// <summary>Die Einträge, deren Beschreibung den Suchtext enthält.</summary>
    public IReadOnlyList<T> Treffer => Liste.Where(e => Beschreibung(e).Contains(Suchtext.Trim(),
        StringComparison.CurrentCultureIgnoreCase)).ToList();

    public bool Bearbeitbar => !MitBearbeitenmodus || ImBearbeiten;

    /// <summary>Ein neuer Eintrag ist sofort bearbeitbar, ein gewählter erst nach „Bearbeiten“.</summary>
    partial void OnAuswahlChanged(T? value)
    {
        ImBearbeiten = value is { Id: 0 };
        if (value != null) AuswahlGeaendert(value);
    }

    /// <summary>Zeigt die Felder des gewählten Eintrags neu an, nachdem der Code sie geändert hat.</summary>
    protected void AuswahlNeuAnzeigen() => OnPropertyChanged(nameof(Auswahl));

    /// <summary>Lädt Liste und Auswahllisten; die Auswahl bleibt beim selben Eintrag, sonst der erste.</summary>
    public async Task LadenAsync()
    {
        var id = Auswahl?.Id;
        Liste = await Daten.ListeAsync<T>();
        await ZusatzdatenLadenAsync();
        Auswahl = Liste.FirstOrDefault(e => e.Id == id) ?? Liste.FirstOrDefault();
    }

    [RelayCommand]
    private void Neu()
    {
        var eintrag = NeuerEintrag();
        Suchtext = "";
        Liste = [.. Liste, eintrag];
        Auswahl = eintrag;
    }

    [RelayCommand]
    private async Task SpeichernAsync()
    {
        if (Auswahl is not { } eintrag) return;
        await Meldung.SicherAsync(async () =>
        {
            await Daten.SpeichernAsync(eintrag);
            await LadenAsync();
            Geaendert?.Invoke();
            Status = "Gespeichert.";
        });
    }

    [RelayCommand]
    private async Task LoeschenAsync()
    {
        if (Auswahl is not { } eintrag || !Meldung.Frage($"„{Beschreibung(eintrag).Trim()}“ löschen?")) return;
        await Meldung.SicherAsync(async () =>
        {
            await Daten.LoeschenAsync(eintrag);
            Auswahl = null;
            await LadenAsync();
            Geaendert?.Invoke();
            Status = "Gelöscht.";
        });
    }

    private bool MitCsv() => CsvZiel != null;

    private const string Csvfilter = "CSV-Datei (*.csv)|*.csv|Alle Dateien (*.*)|*.*";

    [RelayCommand(CanExecute = nameof(MitCsv))]
    private async Task CsvExportierenAsync()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "CSV-Export", Filter = Csvfilter, FileName = Titel + ".csv" };
        if (dlg.ShowDialog() is true) await Meldung.SicherAsync(() => CsvSchreibenAsync(dlg.FileName));
    }

    [RelayCommand(CanExecute = nameof(MitCsv))]
    private async Task CsvImportierenAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "CSV-Import", Filter = Csvfilter };
        if (dlg.ShowDialog() is true) await Meldung.SicherAsync(() => CsvLesenAsync(dlg.FileName));
    }

    /// <summary>Schreibt alle Einträge als CSV (UTF-8 mit BOM, damit Tabellenprogramme die Umlaute lesen).</summary>
    public async Task CsvSchreibenAsync(string datei)
    {
        var eintraege = Liste.Where(e => e.Id != 0).ToList();
        await File.WriteAllTextAsync(datei, await CsvExportAsync(eintraege), new UTF8Encoding(true));
        Status = $"{eintraege.Count} Einträge exportiert.";
    }

    /// <summary>Liest eine CSV-Datei mit den Spalten des Exports und legt ihre Zeilen als neue Einträge an.</summary>
    public async Task CsvLesenAsync(string datei)
    {
        var neu = Stammdatenimport.Importieren(CsvZiel!.Value, await File.ReadAllTextAsync(datei),
            await Daten.ListeAsync<Steuersatz>());
        foreach (var eintrag in neu.Cast<T>()) await Daten.SpeichernAsync(eintrag);
        await LadenAsync();
        Geaendert?.Invoke();
        Status = $"{neu.Count} Einträge importiert.";
    }
}
