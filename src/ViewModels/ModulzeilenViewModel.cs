/*
 * Provides two row types for the modules page: an immutable record that turns the licence flag
 * into a status text, and an observable selectable row. The selectable row wraps a Modul, passes
 * through its identifier, name and content type, and builds a price text from Preisliste. It
 * starts ticked when the module is already licensed, and every change of its tick invokes the
 * callback given at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using ERechnung.Core.Lizenzierung;

namespace ERechnung.App.ViewModels;

/// <summary>Eine Zeile der <i>App →</i> <b>Module</b>-Seite: Modulbezeichnung,
/// Inhaltsart und Status (freigeschaltet bzw. nicht enthalten) der aktuellen
/// Lizenz. Schreibgeschützt.</summary>
public sealed record Modulzeile(string Name, string Inhalt, bool Frei)
{
    /// <summary>Anzeigetext des Lizenz-Status.</summary>
    public string Status => Frei ? "freigeschaltet" : "nicht enthalten";
}

/// <summary>Bezahlpflichtiges Modul mit Auswahlhäkchen für den Sammelauftrag
/// der <i>App →</i> <b>Module</b>-Seite.</summary>
public sealed partial class Bestellmodul : ObservableObject
{
    /// <summary>
    /// Wrapped module that supplies Kennung, Name, Inhalt and the key for the price lookup.
    /// </summary>
    private readonly Core.Lizenzierung.Modul _modul;
    /// <summary>
    /// Called unguarded on every tick change, so a null callback would throw at the first change.
    /// </summary>
    private readonly Action _geaendert;

    /// <summary>True, sobald die Zeile für den Sammelauftrag angehakt wird; jede
    /// Änderung stößt die Stapelberechnung der Seite an.</summary>
    [ObservableProperty]
    private bool _gewaehlt;

    /// <summary>Modul <paramref name="modul"/> als wählbare Zeile; steckt es bereits
    /// in der aktuellen Lizenz (<paramref name="vorhanden"/> true), startet es
    /// angehakt. <paramref name="geaendert"/> wird bei jeder
    /// Häkchen-Änderung gerufen, damit der Einkaufsstapel neu rechnet.</summary>
    public Bestellmodul(Core.Lizenzierung.Modul modul, bool vorhanden, Action geaendert)
    {
        _modul = modul;
        _geaendert = geaendert;
        Vorhanden = vorhanden;
        // Assigns the backing field instead of the generated property, so the initial tick neither
        // raises PropertyChanged nor calls _geaendert while the object is still being built.
        _gewaehlt = vorhanden;
    }

    /// <summary>Stabile Modulkennung.</summary>
    public string Kennung => _modul.Kennung;

    /// <summary>Modulbezeichnung.</summary>
    public string Name => _modul.Name;

    /// <summary>Inhaltsart des Moduls.</summary>
    public string Inhalt => _modul.Inhalt;

    /// <summary>True, wenn das Modul in der aktuellen Lizenz steckt — dann nur
    /// zur Ansicht, kein Kauf.</summary>
    public bool Vorhanden { get; }

    /// <summary>True, solange das Modul nicht enthalten ist und als Posten in den
    /// Einkaufsstapel darf; steckt es bereits in der Lizenz, ist die Zeile
    /// gesperrt.</summary>
    public bool Waehlbar => !Vorhanden;

    /// <summary>Preisanzeige: der jährliche Nettopreis aus der Preisliste bzw.
    /// der Hinweis, dass das Modul bereits lizenziert ist.</summary>
    public string Preistext => Vorhanden
        ? "bereits lizenziert"
        : $"{Preisliste.Modulpreis(_modul.Kennung):N2} € netto im Jahr";

    /// <summary>
    /// The generated setter calls this hook only when the value actually differs, so ticking a row
    /// once triggers one recomputation and setting it true again triggers none.
    /// </summary>
    partial void OnGewaehltChanged(bool value) => _geaendert();
}
