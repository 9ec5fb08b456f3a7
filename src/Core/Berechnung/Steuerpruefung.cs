/*
 * Plausibility check of a VAT rate: percentage range, and whether the percentage fits the
 * EN 16931 category (only the standard category carries tax; in Germany 19 % or 7 %).
 */
using ERechnung.Core.Model;

namespace ERechnung.Core.Berechnung;

public enum Schwere { Hinweis, Fehler }

/// <summary>Eine Meldung der Prüfung.</summary>
public sealed record Pruefmeldung(Schwere Schwere, string Text);

public static class Steuerpruefung
{
    /// <summary>Alle Meldungen zu einem Steuersatz; leer, wenn er plausibel ist.</summary>
    public static IReadOnlyList<Pruefmeldung> PruefeSteuersatz(Steuersatz s)
    {
        var meldungen = new List<Pruefmeldung>();
        if (s.Prozent is < 0 or > 100)
            meldungen.Add(new(Schwere.Fehler, "Der Prozentsatz muss zwischen 0 und 100 liegen."));
        if (s.Kategorie == Steuerkategorie.Standard && s.Prozent == 0)
            meldungen.Add(new(Schwere.Fehler, "Ein Standardsatz von 0 % ist unzulässig – bitte die passende Kategorie " +
                                              "(z. B. Nullsatz oder Befreit) wählen."));
        else if (s.Kategorie != Steuerkategorie.Standard && s.Prozent != 0)
            meldungen.Add(new(Schwere.Fehler, $"Die Kategorie {s.Kategorie} verlangt 0 %."));
        else if (s.Kategorie == Steuerkategorie.Standard && s.Prozent is not (19m or 7m))
            meldungen.Add(new(Schwere.Hinweis, "In Deutschland gelten 19 % oder 7 %."));
        return meldungen;
    }
}
