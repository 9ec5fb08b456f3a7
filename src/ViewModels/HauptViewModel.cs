/*
 * The main window's view model: it creates every page as a tab, holds the licence hint shown
 * above the tabs, and runs the start (the online licence sync when it is due). A tab is marked
 * outdated when other pages change what it shows, and reloads when it is next selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

public partial class HauptViewModel : ObservableObject
{
    public HauptViewModel(IDatenzugriff daten)
    {
        Daten = daten;
        Tabliste = new Tabliste(new Bereich("Lizenz", new LizenzViewModel(this)),
            new Bereich("Rückmeldung", new RueckmeldungViewModel(this)), Stammdaten(new KundenViewModel(daten)),
            Stammdaten(new ArtikelViewModel(daten)), Stammdaten(new SteuersaetzeViewModel(daten)),
            Stammdaten(new FirmenViewModel(daten)));
    }

    /// <summary>Ein Tab für Stammdaten; gespeicherte Änderungen machen die anderen Tabs veraltet (etwa die
    /// Firma auf der Lizenzseite).</summary>
    private Bereich Stammdaten<T>(StammdatenViewModel<T> seite) where T : Stammsatz, new()
    {
        var bereich = new Bereich(seite.Titel, seite);
        seite.Geaendert += () => Tabliste.BereicheVeraltet(b => b != bereich);
        return bereich;
    }

    public IDatenzugriff Daten { get; set; }

    public Tabliste Tabliste { get; }

    /// <summary>Der Lizenzhinweis über den Tabs; leer bei einer gültigen Lizenz, die nicht bald abläuft.</summary>
    [ObservableProperty] private string _lizenzhinweis = "";

    public void LizenzhinweisSetzen(Lizenzstand s) =>
        Lizenzhinweis = s.Zustand == Lizenzzustand.Lizenziert && s.TageBisAblauf > 30 ? "" : s.Text;

    /// <summary>Der Start: Online-Abgleich, wenn heute noch keiner lief, dann der Lizenzhinweis.</summary>
    public async Task StartenAsync()
    {
        var stand = await Daten.LizenzstandAsync();
        if (Onlinelizenz.Standard != null && stand.TageOhneAbgleich != 0)
        {
            // A failed sync at start is not shown; the state then follows the last successful one.
            try { stand = await Daten.LizenzOnlineAbgleichenAsync(); }
            catch (Exception) { }
        }
        LizenzhinweisSetzen(stand);
    }
}

/// <summary>Ein Tab des Hauptfensters mit seiner Seite.</summary>
public sealed class Bereich(string titel, ISeite inhalt)
{
    public string Titel { get; } = titel;
    public ISeite Inhalt { get; } = inhalt;
    /// <summary>True, solange die Seite neu geladen werden muss; am Anfang jede.</summary>
    public bool Veraltet { get; set; } = true;
}

public partial class Tabliste : ObservableObject
{
    public Tabliste(params Bereich[] bereiche) => Bereiche = bereiche;

    public IReadOnlyList<Bereich> Bereiche { get; }

    [ObservableProperty] private Bereich? _auswahl;

    /// <summary>Das Laden des zuletzt gewählten Tabs.</summary>
    public Task Laden { get; private set; } = Task.CompletedTask;

    public void BereicheVeraltet(Func<Bereich, bool> welche)
    {
        foreach (var b in Bereiche.Where(welche)) b.Veraltet = true;
    }

    partial void OnAuswahlChanged(Bereich? value) => Laden = AuswahlLadenAsync(value);

    private static async Task AuswahlLadenAsync(Bereich? b)
    {
        if (b is not { Veraltet: true }) return;
        b.Veraltet = false;
        b.Veraltet = !await Meldung.SicherAsync(b.Inhalt.LadenAsync);
    }
}

/// <summary>Eine Auswahl im Feld „Art“ der Rückmeldung.</summary>
public sealed record Ticketartwahl(Ticketart Art, string Name, string Hinweis);
