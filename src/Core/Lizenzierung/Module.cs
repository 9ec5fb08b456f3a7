/*
 * The add-on modules that can be licensed beside the basis, the price list that prices a licence
 * (exactly the rules of the price list text on the licence page), and the comparison of company
 * names that decides whether two spellings name the same licensed company.
 */
namespace ERechnung.Core.Lizenzierung;

public enum Modultyp { Basis, Zusatz }

/// <summary>Ein lizenzierbares Modul.</summary>
public sealed record Modul(string Kennung, string Name, string Inhalt, Modultyp Typ);

/// <summary>Die Module, die diese Programmversion kennt.</summary>
public static class Modulkatalog
{
    public static IReadOnlyList<Modul> Alle { get; } =
    [
        new("mahnwesen", "Mahnwesen & Offene Posten", "Offene Posten, Zahlungserinnerungen und Mahnstufen", Modultyp.Zusatz),
        new("abo", "Abo-Rechnungen", "wiederkehrende Rechnungen in festen Abständen", Modultyp.Zusatz)
    ];

    public static Modul? Finden(string kennung) => Alle.FirstOrDefault(m => m.Kennung == kennung);

    /// <summary>Der Name aus dem Katalog, für unbekannte Module die Kennung.</summary>
    public static string Name(string kennung) => Finden(kennung)?.Name ?? kennung;
}

/// <summary>Die Preisliste: netto pro Jahr, zuzüglich 19 % Umsatzsteuer.</summary>
public static class Preisliste
{
    private const decimal Basis = 40m, Komplettpaket = 60m, Arbeitsplatz = 12m, Umsatzsteuer = 0.19m;

    /// <summary>Der Jahrespreis eines Zusatzmoduls allein; unbekannte Module kosten hier nichts.</summary>
    public static decimal Modulpreis(string kennung) => kennung switch { "mahnwesen" => 16m, "abo" => 12m, _ => 0m };

    /// <summary>Basis mit Modulen (alle Zusatzmodule zusammen als Komplettpaket), je weiterer Arbeitsplatz
    /// dazu; jede weitere Firma kostet ein Drittel des Preises der ersten.</summary>
    public static decimal Jahrespreis(IEnumerable<string> module, int arbeitsplaetze, int firmen)
    {
        var gewaehlt = module.Distinct().ToList();
        var paket = Modulkatalog.Alle.Where(m => m.Typ == Modultyp.Zusatz).All(m => gewaehlt.Contains(m.Kennung))
            ? Komplettpaket
            : Basis + gewaehlt.Sum(Modulpreis);
        var ersteFirma = paket + Arbeitsplatz * (arbeitsplaetze - 1);
        return ersteFirma + Math.Round(ersteFirma / 3, 2) * Math.Max(0, firmen - 1);
    }

    public static decimal Brutto(decimal netto) => Math.Round(netto * (1 + Umsatzsteuer), 2);
}

public static class Firmenname
{
    /// <summary>True, wenn beide Namen gleich sind, auch bei anderer Groß- und Kleinschreibung,
    /// Satzzeichen oder mehrfachen Leerzeichen.</summary>
    public static bool Gleich(string a, string b) => Normal(a) == Normal(b);

    private static string Normal(string name) => string.Join(' ',
        new string(name.ToLowerInvariant().Where(c => !char.IsPunctuation(c)).ToArray())
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
